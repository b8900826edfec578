// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates), not the product.
using System.Collections.Generic;

namespace Stubs.Servers
{
    public class DeviceClaimsConfig
    {
        public List<string> OnDemand { get; set; } = new List<string>();

        public List<DeviceScriptConfig> Scripts { get; set; } = new List<DeviceScriptConfig>();
    }
}
