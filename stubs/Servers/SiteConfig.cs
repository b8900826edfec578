// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates) and the gateway, not the product.
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Stubs.Servers
{
    public class SiteConfig
    {
        public string Name { get; set; }
        public string Ip4 { get; set; }
        public List<string> Routes { get; set; } = new List<string>();
        public bool EntitlementBasedRouting { get; set; }
        public List<string> DynamicRoutes { get; set; } = new List<string>();
        public List<JsonObject> Entitlements { get; set; } = new List<JsonObject>();
        public List<GatewayConfig> Gateways { get; set; } = new List<GatewayConfig>();
    }
}
