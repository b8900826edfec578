namespace Shared.Client.Logic.Components.Login.Tasks
{
    /// <summary>
    /// Waits for the user to confirm with a FIDO2 authenticator.
    /// </summary>
    public class FIDO2OtpTask
    {
        /// <summary>
        /// A field, so ControllerApi.ValidateOtp can watch it by reference.
        /// </summary>
        public bool Canceled;
    }
}
