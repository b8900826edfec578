using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerOtp
    {
        /// <summary>
        /// Precedence is invalid input, then push, then FIDO2, then the generic failure.
        /// </summary>
        public static string GetOtpErrorMessage(bool push, bool fido2, bool invalidInput)
        {
            if (invalidInput)
            {
                return I18NHelper.Localize("Otp.InvalidPin");
            }
            if (push)
            {
                return I18NHelper.Localize("Otp.PushRejected");
            }
            if (fido2)
            {
                return I18NHelper.Localize("Otp.Fido2Failed");
            }
            return I18NHelper.Localize("Otp.Failed");
        }
    }
}
