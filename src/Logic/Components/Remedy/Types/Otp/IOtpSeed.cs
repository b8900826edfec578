namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    /// <summary>
    /// Where the otpauth URL comes from for OtpMethod.FromSeed.
    /// </summary>
    public interface IOtpSeed
    {
        string Secret { get; }
        string Barcode { get; }
        string OtpAuthUrl { get; }
    }
}
