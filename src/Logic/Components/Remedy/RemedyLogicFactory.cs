using System;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Remedy
{
    public class RemedyLogicFactory
    {
        private readonly IActionCenterProvider _actionCenterProvider;
        private readonly ControllerApi _controllerApi;

        public RemedyLogicFactory(IActionCenterProvider actionCenterProvider, ControllerApi controllerApi)
        {
            _actionCenterProvider = actionCenterProvider;
            _controllerApi = controllerApi;
        }

        public ActionLifeCycleLogic Create(LoginData loginData)
        {
            throw new NotImplementedException();
        }
    }
}
