using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Signatures for the control-channel and remedy events; each delegate carries exactly one
    /// payload object.
    /// </summary>
    public delegate void ControlChannelClosedDelegate(DisconnectReason reason);

    public delegate void DisplayMessageDelegate(RemedyDisplayMessage message);

    public delegate void OtpAuthenticationDelegate(RemedyOtp otp);

    public delegate void ReasonDelegate(RemedyReason reason);

    public delegate void RenewPasswordDelegate(RemedyEnterPassword enterPassword);

    public delegate void SessionRemovedDelegate(SessionRemoved sessionRemoved);

    public delegate void TokenRenewalDelegate(TokenRenewal tokenRenewal);

    public delegate void TokenRevocationDelegate(TokenRevocation tokenRevocation);
}
