using System;

namespace Shared.Client.Url
{
    /// <summary>
    /// Converts between the controller address a user types and the Uri the client uses.
    /// </summary>
    public static class UrlFormatter
    {
        private const int HttpsPort = 443;

        /// <summary>
        /// Turns "vpn.example.com", "vpn.example.com:8443" or "https://vpn.example.com:8443/path"
        /// into "https://host[:port]/". The scheme is always https and path, query and user info
        /// are dropped. Returns null for empty or invalid input.
        /// </summary>
        public static Uri NormalizedControllerUrl(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return null;
            }

            var text = input.Trim();
            if (!text.Contains("://"))
            {
                text = "https://" + text;
            }

            if (!Uri.TryCreate(text, UriKind.Absolute, out var parsed))
            {
                return null;
            }

            if (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp)
            {
                return null;
            }

            if (string.IsNullOrEmpty(parsed.Host) || Uri.CheckHostName(parsed.IdnHost) == UriHostNameType.Unknown)
            {
                return null;
            }

            var port = parsed.IsDefaultPort ? "" : ":" + parsed.Port;
            return Uri.TryCreate("https://" + parsed.Host + port + "/", UriKind.Absolute, out var normalized)
                ? normalized
                : null;
        }

        /// <summary>
        /// Returns "host" or "host:port" (the port only when it is not 443); null for a null Uri.
        /// A relative Uri is returned as written.
        /// </summary>
        public static string UserifyControllerUrl(Uri url)
        {
            if (url == null)
            {
                return null;
            }

            if (!url.IsAbsoluteUri)
            {
                return url.OriginalString;
            }

            return url.Port == HttpsPort || url.Port < 0 ? url.Host : url.Host + ":" + url.Port;
        }
    }
}
