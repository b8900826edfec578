using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Controller.Factory
{
    public class ControllerFetcherFactory
    {
        /// <summary>
        /// A null caCertificate gives a fetcher that does not pin the server certificate.
        /// </summary>
        public IControllerFetcher CreateControllerFetcher(int apiVersion, ControllerUrl controllerUrl, string caCertificate,
            int connectionTimeout)
        {
            return new ControllerFetcher(apiVersion, controllerUrl, caCertificate, connectionTimeout);
        }
    }
}
