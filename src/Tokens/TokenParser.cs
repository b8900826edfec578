using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Vpn;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Only the middle, payload part of a three-part token is decoded. The other two parts are
    /// never read.
    /// </summary>
    public static class TokenParser
    {
        public static ClaimsToken ParseClaimsToken(string raw)
        {
            var payload = ReadPayload(raw);
            return new ClaimsToken
            {
                Token = raw,
                Info = new ClaimsTokenInfo
                {
                    TokenId = (string) payload["jti"],
                    Username = (string) payload["sub"],
                    FirstName = (string) payload["givenName"],
                    LastName = (string) payload["familyName"],
                    DistinguishedName = (string) payload["dn"],
                    Expires = ReadExpiry(payload)
                }
            };
        }

        public static EntitlementToken ParseEntitlementToken(string raw)
        {
            var payload = ReadPayload(raw);
            // A token without a site object is rejected with FormatException.
            var site = payload["site"] as JObject
                       ?? throw new FormatException("Entitlement token carries no site.");
            // Lazy, so a bad or missing controlChannelUrl throws during the ToList below.
            var gateways = (site["gateways"] as JArray ?? new JArray()).Select(gateway => new EntitlementGatewayInfo
            {
                Name = (string) gateway["name"],
                ControlChannelUrl = new Uri((string) gateway["controlChannelUrl"])
            });
            // ApiVersion defaults to 1, and Site is null when there is no tunnel object.
            return new EntitlementToken
            {
                Raw = raw,
                TokenId = (string) payload["jti"],
                Expires = ReadExpiry(payload),
                SiteInfo = new EntitlementSiteInfo
                {
                    Name = (string) site["name"],
                    ApiVersion = (int?) site["apiVersion"] ?? 1,
                    Gateways = gateways.ToList(),
                    Site = site["tunnel"]?.ToObject<VpnSite>()
                }
            };
        }

        public static string CreateUntrustedClaimsToken(UntrustedClaimsToken token)
        {
            // alg is none, and the empty third part keeps the three-part shape that ReadPayload
            // expects.
            var header = new JObject { ["alg"] = "none" };
            var payload = new JObject { ["claims"] = JObject.FromObject(token.Claims ?? new Dictionary<string, string>()) };
            return Encode(header) + "." + Encode(payload) + ".";
        }

        private static JObject ReadPayload(string raw)
        {
            var parts = raw?.Split('.');
            // Requires exactly three dot-separated parts. A null raw counts as malformed.
            if (parts == null || parts.Length != 3)
            {
                throw new FormatException("A token must have three parts.");
            }
            // Converts base64url to the standard alphabet, then restores padding. For example,
            // length 10 gets 2 '=' to reach 12, and length 12 gets none.
            var base64 = parts[1].Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
        }

        private static DateTime ReadExpiry(JObject payload)
        {
            // exp is in seconds since the Unix epoch. A token without exp is rejected.
            var exp = (long?) payload["exp"] ?? throw new FormatException("A token must carry its expiry.");
            return DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime;
        }

        private static string Encode(JObject json)
        {
            var bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            // Base64url without padding, the inverse of the decoding in ReadPayload.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
