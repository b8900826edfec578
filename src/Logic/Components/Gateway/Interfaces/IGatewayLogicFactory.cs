namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    public interface IGatewayLogicFactory
    {
        /// <summary>
        /// Each call creates logic for one named gateway of one named site.
        /// </summary>
        IGatewayLogic CreateGatewayLogic(int protocolVersion, string siteName, string gatewayName);
    }
}
