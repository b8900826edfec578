using System;
using System.Security.Cryptography;
using System.Text;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Keys of the on-boarding cookies in secure storage. Every key starts with the prefix of the
    /// controller CA, so a CA migration can move the entries by prefix.
    /// </summary>
    public static class ControllerOnBoarding
    {
        private const int PrefixLength = 16;

        /// <summary>
        /// The first 16 hex characters of the SHA-256 of the PEM text (line endings normalised,
        /// surrounding whitespace trimmed). Null when there is no CA certificate.
        /// </summary>
        public static string GetOnBoardingPrefix(string caCertificate)
        {
            if (string.IsNullOrWhiteSpace(caCertificate))
            {
                return null;
            }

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
        /// Prefix and provider id; the new format appends the device id when there is one. Null
        /// when no CA certificate or no provider is given.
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
