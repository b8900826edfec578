using System;
using System.Linq;

namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    public class OtpMethod
    {
        public enum OtpKind
        {
            Totp,
            Push,
            Radius,
            Fido2
        }

        public OtpKind Kind { get; private set; } = OtpKind.Totp;

        public string State { get; private set; }

        public string CredentialId { get; private set; }

        public string RelyingParty { get; private set; }

        public static OtpMethod FromSeed(IOtpSeed seed)
        {
            var method = new OtpMethod();
            // A seed with a Secret is treated as plain TOTP, so its URL is not parsed.
            if (seed == null || !string.IsNullOrEmpty(seed.Secret) ||
                !Uri.TryCreate(seed.OtpAuthUrl, UriKind.Absolute, out var url) || url.Scheme != "otpauth")
            {
                return method;
            }

            // Split('=', 2) keeps '=' inside values, so "a=b=c" maps "a" to "b=c". A key without
            // '=' maps to "". Values are unescaped and keys are not.
            var query = url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split('=', 2))
                .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "");
            // Case-insensitive, so "FIDO2" matches Fido2. An unknown host leaves kind at its
            // default, Totp.
            Enum.TryParse(url.Host, true, out OtpKind kind);
            method.Kind = kind;
            // FIDO2 carries its state in "challenge". Every other kind carries it in "state".
            method.State = query.TryGetValue(kind == OtpKind.Fido2 ? "challenge" : "state", out var state) ? state : null;
            method.CredentialId = query.TryGetValue("credential", out var credential) ? credential : null;
            method.RelyingParty = query.TryGetValue("rp", out var rp) ? rp : null;
            return method;
        }
    }
}
