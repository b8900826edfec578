using Newtonsoft.Json;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Bound from JSON keys id, name and pkcs12. Absent keys stay null.
    /// </summary>
    public class SecureCertificate
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("pkcs12")]
        public string Pkcs12 { get; set; }
    }
}
