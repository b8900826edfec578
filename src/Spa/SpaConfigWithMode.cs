using Newtonsoft.Json;

namespace Shared.Client.Spa
{
    /// <summary>
    /// Bound from JSON keys mode, name and key. Absent keys stay null.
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
