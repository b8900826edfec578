using System;

namespace Shared.Base.Exceptions
{
    /// <summary>
    /// Carries a message and its cause; callers catch on the type alone.
    /// </summary>
    public class ClaimsTokenNeedsRefreshException : Exception
    {
        public ClaimsTokenNeedsRefreshException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
