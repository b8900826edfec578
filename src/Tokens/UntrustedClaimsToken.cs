using System.Collections.Generic;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Claims the device reports about itself; the gateway does not trust them blindly.
    /// </summary>
    public class UntrustedClaimsToken
    {
        public Dictionary<string, string> Claims { get; set; } = new Dictionary<string, string>();
    }
}
