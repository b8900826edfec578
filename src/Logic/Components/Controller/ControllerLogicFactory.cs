using System;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerLogicFactory
    {
        private readonly ControllerApi _controllerApi;
        private readonly ITokenProvider _tokenProvider;

        public ControllerLogicFactory(ControllerApi controllerApi, ITokenProvider tokenProvider)
        {
            _controllerApi = controllerApi;
            _tokenProvider = tokenProvider;
        }

        public ControllerLogic Create(LoginData loginData)
        {
            throw new NotImplementedException();
        }
    }
}
