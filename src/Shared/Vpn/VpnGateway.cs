using Newtonsoft.Json;

namespace Shared.Vpn
{
    /// <summary>
    /// Bound from JSON by the given keys. An absent port or weight reads as 0.
    /// </summary>
    public class VpnGateway
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("hostname")]
        public string Hostname { get; set; }

        [JsonProperty("ip")]
        public string Ip { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("protocol")]
        public string Protocol { get; set; }

        [JsonProperty("weight")]
        public int Weight { get; set; }
    }
}
