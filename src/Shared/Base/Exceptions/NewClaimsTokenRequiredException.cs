using System;

namespace Shared.Base.Exceptions
{
    /// <summary>
    /// Carries a message and its cause; callers catch on the type alone.
    /// </summary>
    public class NewClaimsTokenRequiredException : Exception
    {
        public NewClaimsTokenRequiredException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
