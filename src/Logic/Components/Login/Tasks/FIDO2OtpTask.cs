using System.IO;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Tasks
{
    /// <summary>
    /// Answers the controller's FIDO2 challenge with the security key: the key signs it with the
    /// credential registered at enrolment and the assertion goes to the controller, with the
    /// challenge as state, so a refused assertion starts over with a new challenge.
    /// </summary>
    public class FIDO2OtpTask
    {
        private readonly ControllerApi _controllerApi;
        private readonly IdentityProvider _identityProvider;
        private readonly RemedyProperties _remedyProperties;
        private readonly ISecurityKey _securityKey;
        private readonly OtpMethod _method;

        /// <summary>
        /// A field, so ControllerApi.ValidateOtp can watch it by reference.
        /// </summary>
        public bool Canceled;

        public FIDO2OtpTask(ControllerApi controllerApi, IdentityProvider identityProvider,
            RemedyProperties remedyProperties, ISecurityKey securityKey, OtpMethod method)
        {
            _controllerApi = controllerApi;
            _identityProvider = identityProvider;
            _remedyProperties = remedyProperties;
            _securityKey = securityKey;
            _method = method;
        }

        public void Run()
        {
            if (Canceled)
            {
                return;
            }

            var info = new OtpRequestInformation(_remedyProperties, Assertion(_securityKey, _method), _method.State, false, false, true);
            _controllerApi.ValidateOtp(_identityProvider, info, ref Canceled);
        }

        /// <summary>
        /// The key's answer to the method's challenge; a key that does not answer throws ErrorMessageException.
        /// </summary>
        public static string Assertion(ISecurityKey securityKey, OtpMethod method)
        {
            try
            {
                if (securityKey == null)
                {
                    throw new IOException("No security key is configured.");
                }
                return securityKey.Sign(method.RelyingParty, method.CredentialId, method.State);
            }
            catch (IOException e)
            {
                Log.Warn($"FIDO2 check failed at the security key. Reason: {e.Message}");
                throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(false, true, false), e.Message);
            }
        }
    }
}
