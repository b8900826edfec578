using Newtonsoft.Json;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Browser sign-in: the user is sent to RedirectUrl and the SAML response comes back as Token.
    /// </summary>
    public class SamlProvider : IdentityProvider
    {
        [JsonProperty("redirectUrl")]
        public string RedirectUrl { get; set; }

        /// <summary>
        /// The received SAML response; held only until it was sent to the controller.
        /// </summary>
        [JsonIgnore]
        public string Token { get; set; }

        public SamlProvider()
        {
            Type = "saml";
        }

        public override void DiscardToken()
        {
            Token = null;
        }

        public override ProviderHandler CreateHandler(IActionCenterProvider actionCenterProvider, ProviderHandlerFactory factory)
        {
            return factory.CreateSamlHandler(this, actionCenterProvider);
        }
    }
}
