using System;

namespace Shared.Client.Url
{
    public static class UrlFormatter
    {
        private const int HttpsPort = 443;

        public static Uri NormalizedControllerUrl(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return null;
            }

            var text = input.Trim();
            if (!text.Contains("://"))
            {
                // Input without a scheme, such as "h", is treated as https.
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
