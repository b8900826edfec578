using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Proxy;

namespace Shared.Client.Logic.Components.TunDriver
{
    public class TunDriverLogicFactory
    {
        private readonly ProxyTunDevice _proxyTunDevice;
        private readonly ICertificateProvider _certificateProvider;

        public TunDriverLogicFactory(ProxyTunDevice proxyTunDevice, ICertificateProvider certificateProvider)
        {
            _proxyTunDevice = proxyTunDevice;
            _certificateProvider = certificateProvider;
        }

        /// <summary>
        /// Each TunDriverLogic shares the factory's device and certificate provider.
        /// </summary>
        public TunDriverLogic Create(SiteStatusProvider siteStatusProvider)
        {
            return new TunDriverLogic(_proxyTunDevice, _certificateProvider, siteStatusProvider);
        }
    }
}
