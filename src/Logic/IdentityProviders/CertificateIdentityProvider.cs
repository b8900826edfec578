using Newtonsoft.Json;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.IdentityProviders
{
    public class CertificateIdentityProvider : IdentityProvider
    {
        // Made by the handler for one sign-in; dropped once sent.
        [JsonIgnore]
        public SignedData SignedData { get; set; }

        public CertificateIdentityProvider()
        {
            Type = "certificate";
        }

        public override void DiscardToken()
        {
            // Dropping it makes the next sign-in produce a fresh signature instead of sending this
            // one again.
            SignedData = null;
        }

        public override ProviderHandler CreateHandler(IActionCenterProvider actionCenterProvider, ProviderHandlerFactory factory)
        {
            // The handler writes SignedData back into this provider; factory is not used here.
            return new CertificateHandler(this, actionCenterProvider);
        }
    }
}
