using System;

namespace Shared.Base.Exceptions
{
    /// <summary>
    /// Carries a message and its cause; callers catch on the type alone.
    /// </summary>
    public class OperationFailedException : Exception
    {
        public OperationFailedException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
