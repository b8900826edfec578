/*
 * Buffers remedy and token notifications in a thread-safe first-in, first-out queue as they
 * arrive. It hands them out one at a time, when Process is called, to an IControlChannelHandler.
 * As a result, the handler runs on whichever thread calls Process instead of the thread that
 * raised the event.
 */
using System;
using System.Collections.Concurrent;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelQueue
    {
        private readonly ConcurrentQueue<object> _queue = new ConcurrentQueue<object>();
        /// <summary>
        /// The single object-typed AddMessage is attached to six typed events, so messages of
        /// different types share one queue and are sorted out later by CallEvent.
        /// </summary>
        public ControlChannelQueue(IControlChannelRemedyEvents remedyEvents)
        {
            remedyEvents.OnOtpAuth += AddMessage;
            remedyEvents.OnDisplayMessage += AddMessage;
            remedyEvents.OnReason += AddMessage;
            remedyEvents.OnTokenRenewal += AddMessage;
            remedyEvents.OnTokenRevocation += AddMessage;
            remedyEvents.OnSessionRemoved += AddMessage;
        }

        /// <summary>
        /// Delivers at most one message per call, so a caller must keep calling to drain the queue.
        /// The count check is only an early exit: TryDequeue can still find nothing if another
        /// thread took the message first.
        /// </summary>
        public void Process(IControlChannelHandler events)
        {
            Log.Trace("Process");

            if (_queue.Count == 0)
                return;

            Log.Trace("TryDequeue");
            if (_queue.TryDequeue(out var message))
            {
                Log.Trace("Calling event");
                CallEvent(message, events);
            }
        }

        private void AddMessage(object message)
        {
            Log.Debug($"AddMessage {message}");

            _queue.Enqueue(message);
        }

        /// <summary>
        /// A message whose type matches no case has already been dequeued, so the ArgumentException
        /// discards it from the queue for good.
        /// </summary>
        private static void CallEvent(object message, IControlChannelHandler events)
        {
            Log.Debug($"[CallEvent: message '{message}', '{events}']");
            switch (message)
            {
                case RemedyDisplayMessage displayMessage:
                    events.DisplayMessage(displayMessage);
                    return;
                case RemedyOtp otp:
                    events.OtpAuthentication(otp);
                    return;
                case RemedyReason reason:
                    events.Reason(reason);
                    return;
                case TokenRenewal tokenRenewal:
                    events.TokenRenewal(tokenRenewal);
                    return;
                case TokenRevocation tokenRevocation:
                    events.TokenRevocation(tokenRevocation);
                    return;
                case SessionRemoved sessionRemoved:
                    events.SessionRemoved(sessionRemoved);
                    return;
            }

            Log.Error("We have an unknown object in the queue");

            throw new ArgumentException("Unknown object in queue.", nameof(message));
        }
    }
}
