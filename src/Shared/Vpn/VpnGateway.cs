using Newtonsoft.Json;

namespace Shared.Vpn
{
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

        /// <summary>
        /// "tls" or "dtls".
        /// </summary>
        [JsonProperty("protocol")]
        public string Protocol { get; set; }

        /// <summary>
        /// Gateways with a higher weight are tried first.
        /// </summary>
        [JsonProperty("weight")]
        public int Weight { get; set; }
    }
}
