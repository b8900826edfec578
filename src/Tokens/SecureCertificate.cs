using Newtonsoft.Json;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// A client certificate held in secure storage.
    /// </summary>
    public class SecureCertificate
    {
        /// <summary>
        /// The certificate's thumbprint.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// The certificate with its private key, as base64 of PKCS#12 without a password.
        /// </summary>
        [JsonProperty("pkcs12")]
        public string Pkcs12 { get; set; }
    }
}
