using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Sink for the remedy and token notifications, with one method per payload type.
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
