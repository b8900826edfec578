using System.Collections.Generic;

namespace Shared.Client.Tokens
{
    public class UntrustedClaimsToken
    {
        /// <summary>
        /// Encoded under "claims". A null map encodes as an empty object.
        /// </summary>
        public Dictionary<string, string> Claims { get; set; } = new Dictionary<string, string>();
    }
}
