using System;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Username and password sign-in: one credentials screen, prefilled with the provider's
    /// remembered credentials. Each answer sets the provider's credentials and remember-me choice
    /// and calls done; a request to go back only sets GotoControllerUrl or GotoProvider.
    /// </summary>
    public class CredentialsHandler : ProviderHandler
    {
        private readonly IActionCenterProvider _actionCenter;
        private CredentialsLoginAction _action;
        private Action _done;

        public CredentialsHandler(CredentialProvider provider, IActionCenterProvider actionCenter) : base(provider)
        {
            _actionCenter = actionCenter;
        }

        private CredentialProvider CredentialProvider => (CredentialProvider) Provider;

        public override void CleanUp()
        {
            if (_action != null)
            {
                _actionCenter.RemoveRequest(_action);
                _action = null;
            }
        }

        /// <summary>
        /// Without the UI, credentials the provider already holds are used at once; with no
        /// credentials the screen is shown anyway.
        /// </summary>
        public override void RenewToken(int timeLeft, Action done, bool useUi = true)
        {
            _done = done;
            GotoControllerUrl = false;
            GotoProvider = false;
            if (!useUi && CredentialProvider.Credentials != null)
            {
                done();
                return;
            }

            Show(null);
        }

        /// <summary>
        /// Shows the screen again with the error, also when the failed attempt had no screen.
        /// </summary>
        public override void DisplayErrorMessage(ErrorMessage error)
        {
            Show(error);
        }

        public override IRemedyAction CreateEnterPasswordAction(string message, RemedyProperties remedyProperties)
        {
            return new EnterPasswordCredentialsAction(message, remedyProperties);
        }

        private void Show(ErrorMessage error)
        {
            if (_action == null)
            {
                var credentials = CredentialProvider.Credentials;
                _action = new CredentialsLoginAction
                {
                    IdentityProviderName = Provider.Name,
                    Username = credentials?.Username,
                    Password = credentials?.Password,
                    RememberMe = CredentialProvider.RememberMe,
                    CredentialStorageAvailable = true
                };
                _action.OnUserInput += OnUserInput;
            }

            _action.CredentialsErrorMessage = error;
            _actionCenter.RequestNewInput(_action);
        }

        private void OnUserInput()
        {
            var action = _action;
            if (action == null)
            {
                return;
            }

            GotoControllerUrl = action.GotoControllerUrl;
            GotoProvider = action.GotoProvider;
            if (!GotoControllerUrl && !GotoProvider)
            {
                CredentialProvider.Credentials = new Credentials(action.Username, action.Password);
                CredentialProvider.RememberMe = action.RememberMe;
            }

            _done?.Invoke();
        }
    }
}
