using Shared.Openssl;
using Shared.Vpn;

namespace Shared.Proxy
{
    /// <summary>
    /// A site's tunnel state as its VpnProxySite last reported it to the device.
    /// </summary>
    public class SiteStatus
    {
        public SiteStatus(string siteName, string gatewayId, string host, string ip, TunSiteStatus status,
            SslErrorCode sslError, int protocolVersion)
        {
            SiteName = siteName;
            GatewayId = gatewayId;
            Host = host;
            Ip = ip;
            Status = status;
            SslError = sslError;
            ProtocolVersion = protocolVersion;
        }

        public string SiteName { get; }

        /// <summary>
        /// The gateway the tunnel runs to; null while down.
        /// </summary>
        public string GatewayId { get; }

        public string Host { get; }

        public string Ip { get; }

        public TunSiteStatus Status { get; }

        public SslErrorCode SslError { get; }

        public int ProtocolVersion { get; }
    }
}
