using Newtonsoft.Json.Linq;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Makes the right IdentityProvider subclass from a provider's JSON, by its "type".
    /// </summary>
    public static class IdentityProviderReader
    {
        /// <summary>
        /// Null for a type this client has no provider class for.
        /// </summary>
        public static IdentityProvider Read(JObject json)
        {
            switch ((string) json?["type"])
            {
                case "credentials":
                    return json.ToObject<CredentialProvider>();
                case "saml":
                    return json.ToObject<SamlProvider>();
                case "certificate":
                    return json.ToObject<CertificateIdentityProvider>();
                default:
                    return null;
            }
        }
    }
}
