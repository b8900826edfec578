/*
 * Routes remedy notifications to a remedy consumer and token notifications to a token provider,
 * labelling each log line with the debug string it was given. Handlers are subscribed in the
 * constructor, and Dispose removes exactly the same seven. The two lists must therefore be edited
 * together, or a handler will stay attached after disposal.
 */
using System;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelReceiver : IDisposable
    {
        private readonly string _debugString;
        private readonly IControlChannelRemedyEvents _controlChannelRemedyEvents;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ITokenProvider _tokenProvider;

        /// <summary>
        /// debugString only names this receiver in log output.
        /// </summary>
        public ControlChannelReceiver(string debugString,
            IControlChannelRemedyEvents controlChannelRemedyEvents,
            IRemedyConsumer remedyConsumer,
            ITokenProvider tokenProvider)
        {
            _debugString = debugString;
            _controlChannelRemedyEvents = controlChannelRemedyEvents;
            _remedyConsumer = remedyConsumer;
            _tokenProvider = tokenProvider;

            AddControlChannelEvents(controlChannelRemedyEvents);
        }

        /// <summary>
        /// Dispose only unsubscribes; the event source, consumer and token provider are left as
        /// they are.
        /// </summary>
        public void Dispose()
            => RemoveControlChannelEvents(_controlChannelRemedyEvents);

        private void AddControlChannelEvents(IControlChannelRemedyEvents channelEvent)
        {
            channelEvent.OnDisplayMessage += HandleDisplayMessage;
            channelEvent.OnOtpAuth += HandleOtp;
            channelEvent.OnReason += HandleReason;
            channelEvent.OnEnterPassword += HandleEnterPassword;
            channelEvent.OnTokenRevocation += HandleTokenRevocation;
            channelEvent.OnTokenRenewal += HandleTokenRenewal;
            channelEvent.OnSessionRemoved += HandleSessionRemoved;
        }

        private void RemoveControlChannelEvents(IControlChannelRemedyEvents channelEvent)
        {
            channelEvent.OnDisplayMessage -= HandleDisplayMessage;
            channelEvent.OnOtpAuth -= HandleOtp;
            channelEvent.OnReason -= HandleReason;
            channelEvent.OnEnterPassword -= HandleEnterPassword;
            channelEvent.OnTokenRevocation -= HandleTokenRevocation;
            channelEvent.OnTokenRenewal -= HandleTokenRenewal;
            channelEvent.OnSessionRemoved -= HandleSessionRemoved;
        }

        /// <summary>
        /// The four remedy handlers log the action and pass it unchanged to the consumer, on
        /// whatever thread raised the event.
        /// </summary>
        private void HandleDisplayMessage(Types.RemedyDisplayMessage displayMessage)
        {
            Log.Info($"Display Message remedy action is received by '{_debugString}'. {displayMessage}");
            _remedyConsumer.Consume(displayMessage);
        }

        private void HandleOtp(Types.RemedyOtp otp)
        {
            Log.Info($"OTP remedy action is received by '{_debugString}'. {otp}");
            _remedyConsumer.Consume(otp);
        }

        private void HandleReason(Types.RemedyReason reason)
        {
            Log.Info($"Reason remedy action is received by '{_debugString}'. {reason}");
            _remedyConsumer.Consume(reason);
        }

        private void HandleEnterPassword(Types.RemedyEnterPassword enterPassword)
        {
            Log.Info($"Password remedy action is received by '{_debugString}'. {enterPassword}");
            _remedyConsumer.Consume(enterPassword);
        }

        /// <summary>
        /// Revocation and renewal are handled the same way: the token id and time left go to
        /// UpdateTokenId, and only the log text differs.
        /// </summary>
        private void HandleTokenRevocation(Types.TokenRevocation tokenRevocation)
        {
            Log.Info($"Token revocation for [{tokenRevocation.TokenId}] is received by '{_debugString}'. Will update the token.");
            _tokenProvider.UpdateTokenId(tokenRevocation.TokenId, tokenRevocation.TimeLeft);
        }

        private void HandleTokenRenewal(Types.TokenRenewal tokenRenewal)
        {
            Log.Info($"Token renewal for [{tokenRenewal.TokenId}] is received by '{_debugString}'. Will update the token.");
            _tokenProvider.UpdateTokenId(tokenRenewal.TokenId, tokenRenewal.TimeLeft);
        }

        /// <summary>
        /// This notification carries no token id, so the id of the provider's current claims token
        /// is used with a time left of 0. The provider must therefore hold a claims token, or
        /// reading Info throws.
        /// </summary>
        private void HandleSessionRemoved(Types.SessionRemoved reason)
        {
            var id = _tokenProvider.ClaimsToken.Info.TokenId;
            Log.Info($"Session removed for [{id}] is received by '{_debugString}'. Will update the token if not logging out.");

            _tokenProvider.UpdateTokenId(id, 0);
        }
    }
}
