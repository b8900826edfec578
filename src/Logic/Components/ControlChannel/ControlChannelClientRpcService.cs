/*
 * Receives JSON-RPC notifications, named by their JsonRpcNotification attributes, wraps each one's
 * parameters in a remedy or token type and raises the matching event. The generic error callback
 * only logs. An instance can serve as the IControlChannelRemedyEvents whose events
 * ControlChannelClient forwards.
 */
using System;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Communication.JsonRpc.Attributes;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClientRpcService : IJsonRpcService, IControlChannelRemedyEvents
    {
        public event DisplayMessageDelegate OnDisplayMessage;
        public event OtpAuthenticationDelegate OnOtpAuth;
        public event RenewPasswordDelegate OnEnterPassword;
        public event ReasonDelegate OnReason;
        public event TokenRenewalDelegate OnTokenRenewal;
        public event TokenRevocationDelegate OnTokenRevocation;
        public event SessionRemovedDelegate OnSessionRemoved;

        [JsonRpcNotification("display-message")]
        public void on_display_message(string message, string actionIdentifier)
        {
            Log.Debug($"Display Message '{message}'");
            OnDisplayMessage?.Invoke(new RemedyDisplayMessage(message, actionIdentifier));
        }

        [JsonRpcNotification("otp-authentication")]
        public void on_otp_authentication(string message, string claimSuffix, string providerId, string actionIdentifier)
        {
            Log.Debug($"On Otp '{providerId}'");
            // providerId must be GUID text here: the Guid constructor throws on null or malformed
            // input, and then no event is raised.
            OnOtpAuth?.Invoke(new RemedyOtp(message, new RemedyProperties(claimSuffix, new Guid(providerId)), actionIdentifier));
        }

        [JsonRpcNotification("password-authentication")]
        public void on_password_authentication(string message, string claimSuffix, string providerId, string actionIdentifier)
        {
            Log.Debug($"On EnterPassword '{message}'");
            // Unlike the OTP case, providerId is passed on as a string and is not parsed.
            OnEnterPassword?.Invoke(new RemedyEnterPassword(message, new RemedyProperties(claimSuffix, providerId), actionIdentifier));
        }

        [JsonRpcNotification("reason")]
        public void on_reason(string message, string claimSuffix, string actionIdentifier)
        {
            Log.Debug($"On Reason '{message}'");
            // Reason notifications carry no provider, so Guid.Empty fills that slot.
            OnReason?.Invoke(new RemedyReason(message, new RemedyProperties(claimSuffix, Guid.Empty), actionIdentifier));
        }

        [JsonRpcNotification("token-renewal")]
        public void on_token_renewal_notification(string id, long timeLeft)
        {
            Log.Debug($"On Token renewal notification '{id}'");
            // timeLeft arrives as a long and is narrowed to int. In an unchecked context a value
            // beyond the int range wraps instead of throwing.
            OnTokenRenewal?.Invoke(new TokenRenewal(id, (int)timeLeft));
        }

        [JsonRpcNotification("token-revocation")]
        public void on_token_revocation(string id, string reason, long timeLeft)
        {
            Log.Debug($"On Token revocation notification '{id}'");
            // timeLeft is narrowed to int in the same way as for renewal.
            OnTokenRevocation?.Invoke(new TokenRevocation(id, reason, (int)timeLeft));
        }

        [JsonRpcNotification("session-removed")]
        public void on_session_removed(string reason)
        {
            Log.Debug($"On Session removed notification '{reason}'");
            OnSessionRemoved?.Invoke(new SessionRemoved(reason));
        }

        [JsonRpcError]
        public void on_error(long code, string message)
            => Log.Error($"Returned generic error with code '{code}' and message '{message}'");
    }
}
