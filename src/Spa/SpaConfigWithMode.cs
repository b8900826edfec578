using Newtonsoft.Json;

namespace Shared.Client.Spa
{
    /// <summary>
    /// Single-packet-authorization settings a site's gateways expect.
    /// </summary>
    public class SpaConfigWithMode
    {
        [JsonProperty("mode")]
        public string Mode { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("key")]
        public string Key { get; set; }
    }
}
