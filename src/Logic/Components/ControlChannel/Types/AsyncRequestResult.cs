using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Holds a request's result together with the exception from that request, if any.
    /// </summary>
    public class AsyncRequestResult<T>
    {
        public AsyncRequestResult(T result, Exception exception)
        {
            Result = result;
            Exception = exception;
        }

        public T Result { get; }

        public Exception Exception { get; }
    }
}
