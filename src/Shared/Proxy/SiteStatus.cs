using Shared.Openssl;
using Shared.Vpn;

namespace Shared.Proxy
{
    /// <summary>
    /// Immutable snapshot. Each status change builds a new one, so holders keep the values from the
    /// moment it was raised.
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

        public string GatewayId { get; }

        public string Host { get; }

        public string Ip { get; }

        public TunSiteStatus Status { get; }

        public SslErrorCode SslError { get; }

        public int ProtocolVersion { get; }
    }
}
