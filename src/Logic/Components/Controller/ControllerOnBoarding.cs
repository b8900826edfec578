using System;
using System.Security.Cryptography;
using System.Text;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Builds on-boarding keys that are tied to a specific controller CA certificate.
    /// </summary>
    public static class ControllerOnBoarding
    {
        private const int PrefixLength = 16;

        /// <summary>
        /// Returns the first 16 hex characters of the SHA-256 of the trimmed PEM, or null for a
        /// blank input. The 32-byte hash gives 64 hex characters; the first 16 cover 8 bytes.
        /// </summary>
        public static string GetOnBoardingPrefix(string caCertificate)
        {
            if (string.IsNullOrWhiteSpace(caCertificate))
            {
                return null;
            }

            // Line endings are unified so that CRLF and LF copies of the same PEM give the same
            // prefix.
            var normalized = caCertificate.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                var builder = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    builder.Append(b.ToString("x2"));
                }
                return builder.ToString(0, PrefixLength);
            }
        }

        /// <summary>
        /// The key format is "prefix_providerGuid", with "_deviceId" appended in the new format
        /// when a device id exists. It is null when there is no CA or no provider.
        /// </summary>
        public static string DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider,
            DeviceInfo deviceInfo, bool newFormat)
        {
            var prefix = GetOnBoardingPrefix(caCertificate);
            if (prefix == null || provider == null)
            {
                return null;
            }

            var key = prefix + "_" + provider.Id.ToString("D");
            if (newFormat && !string.IsNullOrEmpty(deviceInfo?.DeviceId))
            {
                key += "_" + deviceInfo.DeviceId;
            }
            return key;
        }
    }
}
