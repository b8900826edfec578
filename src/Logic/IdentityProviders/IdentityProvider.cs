using System;
using Newtonsoft.Json;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// A way of signing in that the controller offers. Each kind picks its own handler.
    /// </summary>
    public abstract class IdentityProvider
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("default")]
        public bool Default { get; set; }

        public string GetName()
        {
            return Name;
        }

        /// <summary>
        /// Drops any one-time token after it was sent, so the next sign-in asks for a new one.
        /// </summary>
        public virtual void DiscardToken()
        {
        }

        public abstract ProviderHandler CreateHandler(IActionCenterProvider actionCenterProvider, ProviderHandlerFactory factory);
    }
}
