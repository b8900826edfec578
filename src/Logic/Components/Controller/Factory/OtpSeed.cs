using Newtonsoft.Json;
using Shared.Client.Logic.Components.Remedy.Types.Otp;

namespace Shared.Client.Logic.Components.Controller.Factory
{
    /// <summary>
    /// The JsonProperty names are the wire names. Renaming a C# property leaves the JSON binding
    /// unchanged.
    /// </summary>
    public class OtpSeed : IOtpSeed
    {
        [JsonProperty("secret")]
        public string Secret { get; set; }

        [JsonProperty("barcode")]
        public string Barcode { get; set; }

        [JsonProperty("otpAuthUrl")]
        public string OtpAuthUrl { get; set; }
    }
}
