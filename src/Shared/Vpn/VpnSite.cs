using System.Collections.Generic;
using Newtonsoft.Json;
using Shared.Client.Spa;

namespace Shared.Vpn
{
    /// <summary>
    /// Bound from JSON by the given keys. Absent lists stay null rather than empty, so callers must
    /// check before iterating.
    /// </summary>
    public class VpnSite
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("ip4")]
        public string Ip4 { get; set; }

        [JsonProperty("ip6")]
        public string Ip6 { get; set; }

        [JsonProperty("routes")]
        public List<string> Routes { get; set; }

        [JsonProperty("gateways")]
        public List<VpnGateway> Gateways { get; set; }

        [JsonProperty("excludedRoutes")]
        public List<string> ExcludedRoutes { get; set; }

        [JsonProperty("spaConfigWithMode")]
        public SpaConfigWithMode SpaConfigWithMode { get; set; }

        [JsonProperty("entitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }
    }
}
