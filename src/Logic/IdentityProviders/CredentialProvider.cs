using Newtonsoft.Json;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Username and password sign-in. The credentials are never written with the provider; they
    /// belong in secure storage.
    /// </summary>
    public class CredentialProvider : IdentityProvider, IRememberMe
    {
        [JsonIgnore]
        public Credentials Credentials { get; set; }

        /// <summary>
        /// Serialized with the provider under the rememberMe key, unlike the credentials above it.
        /// </summary>
        [JsonProperty("rememberMe")]
        public bool RememberMe { get; set; }

        public CredentialProvider()
        {
            Type = "credentials";
        }

        public void SetRememberMe(bool rememberMe)
        {
            RememberMe = rememberMe;
        }

        public override ProviderHandler CreateHandler(IActionCenterProvider actionCenterProvider, ProviderHandlerFactory factory)
        {
            // factory is not used here; the handler needs only this provider and the action
            // center.
            return new CredentialsHandler(this, actionCenterProvider);
        }
    }
}
