// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates), not the product. Time-based one-time passwords (RFC 6238: HMAC-SHA1,
// 6 digits, 30 s steps) over base32 secrets.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Stubs.Servers.Controller
{
    public static class Totp
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string NewSecret()
        {
            var bytes = RandomNumberGenerator.GetBytes(20);
            var text = new StringBuilder();
            for (var bit = 0; bit < bytes.Length * 8; bit += 5)
            {
                var value = 0;
                for (var i = 0; i < 5; i++)
                {
                    var at = bit + i;
                    value = (value << 1) | (at < bytes.Length * 8 ? (bytes[at / 8] >> (7 - at % 8)) & 1 : 0);
                }

                text.Append(Alphabet[value]);
            }

            return text.ToString();
        }

        public static string Code(string secret, DateTimeOffset time)
        {
            var counter = BitConverter.GetBytes(time.ToUnixTimeSeconds() / 30);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(counter);
            }

            var hash = HMACSHA1.HashData(DecodeBase32(secret), counter);
            var offset = hash[hash.Length - 1] & 0x0F;
            var value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            return (value % 1000000).ToString("D6");
        }

        /// <summary>
        /// Accepts the code of the current step and of the steps right before and after it.
        /// </summary>
        public static bool Check(string secret, string code)
        {
            if (string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(code))
            {
                return false;
            }

            var now = DateTimeOffset.UtcNow;
            for (var step = -1; step <= 1; step++)
            {
                if (Code(secret, now.AddSeconds(30 * step)) == code.Trim())
                {
                    return true;
                }
            }

            return false;
        }

        private static byte[] DecodeBase32(string secret)
        {
            var clean = secret.Replace(" ", "").TrimEnd('=').ToUpperInvariant();
            var bytes = new byte[clean.Length * 5 / 8];
            int buffer = 0, bits = 0, index = 0;
            foreach (var c in clean)
            {
                var value = Alphabet.IndexOf(c);
                if (value < 0)
                {
                    throw new FormatException("The OTP secret is not base32.");
                }

                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    bytes[index++] = (byte)(buffer >> bits);
                    buffer &= (1 << bits) - 1;
                }
            }

            return bytes;
        }
    }
}
