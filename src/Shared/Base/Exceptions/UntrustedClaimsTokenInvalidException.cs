using System;

namespace Shared.Base.Exceptions
{
    public class UntrustedClaimsTokenInvalidException : Exception
    {
        public UntrustedClaimsTokenInvalidException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
