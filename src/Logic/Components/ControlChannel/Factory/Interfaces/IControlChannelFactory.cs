using System;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces
{
    public interface IControlChannelFactory
    {
        Uri ControlChannelUrl { get; }

        void CleanUp();

        IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic);
    }
}
