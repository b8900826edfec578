using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Holds the shared services so each login gets its own ControllerLogic. The created instance
    /// subscribes to token updates in its constructor and unsubscribes in Dispose, so callers must
    /// dispose it.
    /// </summary>
    public class ControllerLogicFactory
    {
        private readonly ControllerApi _controllerApi;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISecureStorage _secureStorage;

        public ControllerLogicFactory(ControllerApi controllerApi, ITokenProvider tokenProvider,
            ICertificateProvider certificateProvider, ISecureStorage secureStorage)
        {
            _controllerApi = controllerApi;
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
        }

        public ControllerLogic Create(LoginData loginData)
        {
            return new ControllerLogic(_controllerApi, _tokenProvider, _certificateProvider, _secureStorage, loginData);
        }
    }
}
