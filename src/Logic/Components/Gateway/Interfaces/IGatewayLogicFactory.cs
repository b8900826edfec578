namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    public interface IGatewayLogicFactory
    {
        /// <summary>
        /// Returns null when the gateway is not known for the site.
        /// </summary>
        IGatewayLogic CreateGatewayLogic(int protocolVersion, string siteName, string gatewayName);
    }
}
