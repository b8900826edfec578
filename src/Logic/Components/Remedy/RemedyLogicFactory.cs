using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Remedy
{
    /// <summary>
    /// Holds the shared dependencies once, so each login only has to supply its own LoginData.
    /// </summary>
    public class RemedyLogicFactory
    {
        private readonly IActionCenterProvider _actionCenterProvider;
        private readonly ControllerApi _controllerApi;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly ISecurityKey _securityKey;

        public RemedyLogicFactory(IActionCenterProvider actionCenterProvider, ControllerApi controllerApi,
            ITokenProvider tokenProvider, IUntrustedClaimsHandler untrustedClaimsHandler, ISecurityKey securityKey)
        {
            _actionCenterProvider = actionCenterProvider;
            _controllerApi = controllerApi;
            _tokenProvider = tokenProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _securityKey = securityKey;
        }

        /// <summary>
        /// Returns a new ActionLifeCycleLogic on every call. Instances share the injected
        /// dependencies but not the login data.
        /// </summary>
        public ActionLifeCycleLogic Create(LoginData loginData)
        {
            return new ActionLifeCycleLogic(_actionCenterProvider, _controllerApi, _tokenProvider,
                _untrustedClaimsHandler, loginData, _securityKey);
        }
    }
}
