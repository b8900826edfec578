namespace Shared.Client.Logic.Components.Login.Tasks
{
    /// <summary>
    /// Waits for the user to approve a push notification.
    /// </summary>
    public class PushOtpTask
    {
        /// <summary>
        /// A field, so ControllerApi.ValidateOtp can watch it by reference.
        /// </summary>
        public bool Canceled;
    }
}
