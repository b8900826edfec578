using System;

namespace Shared.Client.Tokens
{
    public static class TokenParser
    {
        /// <summary>
        /// The untrusted claims token in the form the gateway accepts.
        /// </summary>
        public static string CreateUntrustedClaimsToken(UntrustedClaimsToken token)
        {
            throw new NotImplementedException();
        }
    }
}
