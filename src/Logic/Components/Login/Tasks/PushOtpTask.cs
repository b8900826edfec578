using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login.Tasks
{
    /// <summary>
    /// Waits for the user to approve a push notification: the controller holds the request until
    /// the user approved or denied it on their phone, or its wait ran out.
    /// </summary>
    public class PushOtpTask
    {
        private readonly ControllerApi _controllerApi;
        private readonly IdentityProvider _identityProvider;
        private readonly RemedyProperties _remedyProperties;

        /// <summary>
        /// A field, so ControllerApi.ValidateOtp can watch it by reference.
        /// </summary>
        public bool Canceled;

        public PushOtpTask(ControllerApi controllerApi, IdentityProvider identityProvider, RemedyProperties remedyProperties)
        {
            _controllerApi = controllerApi;
            _identityProvider = identityProvider;
            _remedyProperties = remedyProperties;
        }

        /// <summary>
        /// Blocks until the controller answers; a denial throws ErrorMessageException.
        /// </summary>
        public void Run()
        {
            if (Canceled)
            {
                return;
            }

            var info = new OtpRequestInformation(_remedyProperties, null, null, false, true, false);
            _controllerApi.ValidateOtp(_identityProvider, info, ref Canceled);
        }
    }
}
