using System;
using Shared.Openssl;
using Shared.Vpn;

namespace Shared.Proxy
{
    /// <summary>
    /// The local side of the tunnels: receives site status, control-channel text and dynamic
    /// routes from each VpnProxySite.
    /// </summary>
    public class ProxyTunDevice
    {
        public void SetSiteStatus(string siteName, string gatewayId, string host, string ip, TunSiteStatus status, SslErrorCode sslError, int protocolVersion)
        {
            throw new NotImplementedException();
        }

        public void SendTo(string siteName, string message)
        {
            throw new NotImplementedException();
        }

        public void AddSiteRoute(long proxySiteId, string route)
        {
            throw new NotImplementedException();
        }

        public void RemoveSiteRoute(long proxySiteId, string route)
        {
            throw new NotImplementedException();
        }
    }
}
