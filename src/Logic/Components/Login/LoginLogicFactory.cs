using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// Holds the shared services once, so every LoginLogic it builds uses the same instances. Only
    /// the login data, the auto-login flag and the encoded url differ from call to call.
    /// </summary>
    public class LoginLogicFactory
    {
        private readonly ControllerApi _controllerApi;
        private readonly IActionCenterProvider _actionCenterProvider;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly ISettingsManager _settingsManager;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISecureStorage _secureStorage;
        private readonly ConfiguratorManager _configurator;
        private readonly ISecurityKey _securityKey;

        /// <summary>
        /// configurator and securityKey may be left null. They are stored and passed on as given,
        /// so LoginLogic receives null for whichever was omitted.
        /// </summary>
        public LoginLogicFactory(ControllerApi controllerApi, IActionCenterProvider actionCenterProvider,
            ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager,
            ICertificateProvider certificateProvider, ISecureStorage secureStorage, ConfiguratorManager configurator = null,
            ISecurityKey securityKey = null)
        {
            _securityKey = securityKey;
            _configurator = configurator;
            _controllerApi = controllerApi;
            _actionCenterProvider = actionCenterProvider;
            _providerHandlerFactory = providerHandlerFactory;
            _settingsManager = settingsManager;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
        }

        /// <summary>
        /// Builds a new LoginLogic on every call; nothing is cached between calls.
        /// </summary>
        public LoginLogic Create(LoginData loginData, bool shouldAutoLogin, string encodedMimeUrl)
        {
            return new LoginLogic(loginData, shouldAutoLogin, encodedMimeUrl, _controllerApi, _actionCenterProvider,
                _providerHandlerFactory, _settingsManager, _certificateProvider, _secureStorage, _configurator, _securityKey);
        }
    }
}
