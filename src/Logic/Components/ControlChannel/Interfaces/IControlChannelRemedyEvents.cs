namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// One event per remedy or token notification.
    /// </summary>
    public interface IControlChannelRemedyEvents
    {
        event DisplayMessageDelegate OnDisplayMessage;
        event OtpAuthenticationDelegate OnOtpAuth;
        event RenewPasswordDelegate OnEnterPassword;
        event ReasonDelegate OnReason;
        event TokenRenewalDelegate OnTokenRenewal;
        event TokenRevocationDelegate OnTokenRevocation;
        event SessionRemovedDelegate OnSessionRemoved;
    }
}
