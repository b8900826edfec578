using System.Collections.Generic;
using Shared.Vpn;

namespace Shared.Client.Tokens
{
    public class EntitlementSiteInfo
    {
        public string Name { get; set; }

        /// <summary>
        /// Set to 1 when the token carries no apiVersion.
        /// </summary>
        public int ApiVersion { get; set; }

        public List<EntitlementGatewayInfo> Gateways { get; set; } = new List<EntitlementGatewayInfo>();
        /// <summary>
        /// Null when the token has no tunnel object.
        /// </summary>
        public VpnSite Site { get; set; }
    }
}
