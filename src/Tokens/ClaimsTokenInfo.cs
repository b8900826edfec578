using System;

namespace Shared.Client.Tokens
{
    public class ClaimsTokenInfo
    {
        public string TokenId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Username { get; set; }
        public string DistinguishedName { get; set; }
        public DateTime Expires { get; set; }

        /// <summary>
        /// The "u" format does no conversion, so Expires should already be UTC, as TokenParser sets
        /// it.
        /// </summary>
        public override string ToString()
        {
            return $"Id: {TokenId}, Username: {Username}, DN: {DistinguishedName}, Expires: {Expires:u}";
        }
    }
}
