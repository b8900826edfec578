using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Outcome of an asynchronous request: a result, or the exception that ended it.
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
