// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates) and, later, the gateway; not the product. The configuration of
// stubs/stubs.json.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Stubs.Servers
{
    public class StubsConfig
    {
        public ControllerConfig Controller { get; set; } = new ControllerConfig();
        public List<IdentityProviderConfig> IdentityProviders { get; set; } = new List<IdentityProviderConfig>();
        public List<UserConfig> Users { get; set; } = new List<UserConfig>();
        public List<SiteConfig> Sites { get; set; } = new List<SiteConfig>();
        public DeviceClaimsConfig DeviceClaims { get; set; } = new DeviceClaimsConfig();

        public static StubsConfig Load(string path)
        {
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                ReadCommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            };
            return JsonSerializer.Deserialize<StubsConfig>(File.ReadAllText(path), options);
        }
    }
}
