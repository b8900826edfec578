using System;
using Shared.Client.Logic.Components.Controller;

namespace Shared.Client.Logic
{
    public class ClientIdleLogicFactory
    {
        private readonly ControllerApi _controllerApi;

        public ClientIdleLogicFactory(ControllerApi controllerApi)
        {
            _controllerApi = controllerApi;
        }

        public IClientIdleLogic Create()
        {
            throw new NotImplementedException();
        }
    }
}
