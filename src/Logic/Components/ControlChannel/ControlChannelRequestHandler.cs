/*
 * Holds the outcome of one asynchronous request. The callback returned by CreateRequest stores the
 * outcome under a lock and signals an AutoResetEvent, while the caller waits, polls or takes the
 * result.
 */
using System;
using System.Threading;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelRequestHandler<T> : IControlChannelRequestHandler<T>
    {
        private readonly object _requestLock = new object();
        private readonly AutoResetEvent _waitForResult = new AutoResetEvent(false);
        private AsyncRequestResult<T> _result;

        public Action<AsyncRequestResult<T>> CreateRequest()
        {
            return CollectResult;
        }

        private void CollectResult(AsyncRequestResult<T> requestResult)
        {
            lock (_requestLock)
            {
                Log.Debug($"Collected result '{requestResult.Result}' with exception '{requestResult.Exception}'");

                _result = new AsyncRequestResult<T>(requestResult.Result, requestResult.Exception);
                _waitForResult.Set();
            }
        }

        /// <summary>
        /// Takes the result and clears it, so a second call, or a call before any result has
        /// arrived, dereferences null and throws NullReferenceException. A stored exception is
        /// rethrown instead of a value being returned.
        /// </summary>
        public T GetResult()
        {
            lock (_requestLock)
            {
                var savedResult = _result;
                _result = null;
                if (savedResult.Exception != null)
                    throw savedResult.Exception;

                return savedResult.Result;
            }
        }

        public bool ResultCollected()
        {
            lock (_requestLock)
            {
                return _result != null;
            }
        }

        /// <summary>
        /// Returns at once if the result was already collected, since the event stays set until a
        /// wait consumes it. The auto reset then blocks any further wait until another result
        /// arrives.
        /// </summary>
        public void WaitForResult()
        {
            _waitForResult.WaitOne();
        }
    }
}
