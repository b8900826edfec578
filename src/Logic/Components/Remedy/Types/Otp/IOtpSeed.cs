namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    /// <summary>
    /// A new OTP secret for the user's authenticator, in its three usual forms.
    /// </summary>
    public interface IOtpSeed
    {
        string Secret { get; }
        string Barcode { get; }
        string OtpAuthUrl { get; }
    }
}
