using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.Components.Login
{
    public class LoginLogicFactory
    {
        private readonly ControllerApi _controllerApi;
        private readonly IActionCenterProvider _actionCenterProvider;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly ISettingsManager _settingsManager;

        public LoginLogicFactory(ControllerApi controllerApi, IActionCenterProvider actionCenterProvider,
            ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager)
        {
            _controllerApi = controllerApi;
            _actionCenterProvider = actionCenterProvider;
            _providerHandlerFactory = providerHandlerFactory;
            _settingsManager = settingsManager;
        }

        public LoginLogic Create(LoginData loginData, bool shouldAutoLogin, string encodedMimeUrl)
        {
            throw new NotImplementedException();
        }
    }
}
