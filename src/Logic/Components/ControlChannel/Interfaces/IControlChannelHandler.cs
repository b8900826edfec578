using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Receives the queued control-channel notifications, one call per message.
    /// </summary>
    public interface IControlChannelHandler
    {
        void DisplayMessage(RemedyDisplayMessage message);

        void OtpAuthentication(RemedyOtp otp);

        void Reason(RemedyReason reason);

        void TokenRenewal(TokenRenewal tokenRenewal);

        void TokenRevocation(TokenRevocation tokenRevocation);

        void SessionRemoved(SessionRemoved sessionRemoved);
    }
}
