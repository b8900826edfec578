using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    public class ClientIdleLogicFactory
    {
        private readonly ControllerApi _controllerApi;
        private readonly ActionCenter _actionCenter;

        public ClientIdleLogicFactory(ControllerApi controllerApi, ActionCenter actionCenter)
        {
            _controllerApi = controllerApi;
            _actionCenter = actionCenter;
        }

        public IClientIdleLogic Create()
        {
            return new ClientIdleLogic(_actionCenter, _controllerApi.InactivityTimeoutMinutes);
        }
    }
}
