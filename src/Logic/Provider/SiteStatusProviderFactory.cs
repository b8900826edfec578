using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Proxy;

namespace Shared.Client.Logic.Provider
{
    public class SiteStatusProviderFactory
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly ProxyTunDevice _proxyTunDevice;

        public SiteStatusProviderFactory(ITokenProvider tokenProvider, ProxyTunDevice proxyTunDevice)
        {
            _tokenProvider = tokenProvider;
            _proxyTunDevice = proxyTunDevice;
        }

        public SiteStatusProvider Create(LoginData loginData)
        {
            // Each call makes a new provider that subscribes to both event sources; dispose it to
            // unsubscribe.
            return new SiteStatusProvider(_tokenProvider, _proxyTunDevice);
        }
    }
}
