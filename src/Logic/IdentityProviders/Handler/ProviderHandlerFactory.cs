/*
 * Builds handlers by asking the identity provider to create its own. The factory passes itself
 * along, so the provider can call a specific builder such as CreateSamlHandler, which is virtual
 * so it can be overridden.
 */
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class ProviderHandlerFactory
    {
        public ProviderHandler CreateProviderHandler(IActionCenterProvider actionCenterProvider, IdentityProvider provider)
        {
            return provider.CreateHandler(actionCenterProvider, this);
        }

        public virtual SamlHandler CreateSamlHandler(SamlProvider samlProvider, IActionCenterProvider actionCenterProvider)
        {
            return new SamlHandler(samlProvider, actionCenterProvider);
        }
    }
}
