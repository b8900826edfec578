using System.Collections.Generic;
using Shared.Vpn;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// The site an entitlement token grants access to.
    /// </summary>
    public class EntitlementSiteInfo
    {
        public string Name { get; set; }

        /// <summary>
        /// API version of the site's control channel.
        /// </summary>
        public int ApiVersion { get; set; }

        public List<EntitlementGatewayInfo> Gateways { get; set; } = new List<EntitlementGatewayInfo>();
        public VpnSite Site { get; set; }
    }
}
