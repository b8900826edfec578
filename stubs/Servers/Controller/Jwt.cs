// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates), not the product. RS256 JSON web tokens.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs.Servers.Controller
{
    public static class Jwt
    {
        public static string Sign(JsonObject payload, RSA key)
        {
            var head = Encode(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}")) + "." +
                       Encode(Encoding.UTF8.GetBytes(payload.ToJsonString()));
            return head + "." + Encode(key.SignData(Encoding.ASCII.GetBytes(head), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        /// <summary>
        /// The payload of an RS256 token signed by one of the keys and not expired; null otherwise.
        /// </summary>
        public static JsonObject Verify(string token, IEnumerable<RSA> keys)
        {
            var parts = (token ?? "").Split('.');
            if (parts.Length != 3)
            {
                return null;
            }

            try
            {
                if (Parse(parts[0])?["alg"]?.GetValue<string>() != "RS256")
                {
                    return null;
                }

                var data = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                var signature = Decode(parts[2]);
                foreach (var key in keys)
                {
                    if (key.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        var payload = Parse(parts[1]);
                        var expires = payload?["exp"]?.GetValue<long>() ?? 0;
                        return expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? payload : null;
                    }
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidOperationException || e is System.Text.Json.JsonException)
            {
            }

            return null;
        }

        /// <summary>
        /// The payload of a token without checking any signature (the untrusted claims token).
        /// </summary>
        public static JsonObject Parse(string part)
        {
            return JsonNode.Parse(Decode(part)) as JsonObject;
        }

        public static string Encode(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Decode(string text)
        {
            var base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
