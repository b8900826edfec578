using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Controller.Factory
{
    public class ControllerFetcherFactory
    {
        /// <summary>
        /// Each call builds a new fetcher and keeps no reference to it. The caller owns it and
        /// disposes it.
        /// </summary>
        public IControllerFetcher CreateControllerFetcher(int apiVersion, ControllerUrl controllerUrl, string caCertificate,
            int connectionTimeout)
        {
            return new ControllerFetcher(apiVersion, controllerUrl, caCertificate, connectionTimeout);
        }
    }
}
