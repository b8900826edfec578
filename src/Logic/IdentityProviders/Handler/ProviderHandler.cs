using System;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Drives the sign-in steps of one identity provider.
    /// </summary>
    public abstract class ProviderHandler
    {
        public IdentityProvider Provider { get; }

        /// <summary>
        /// Set by the last answer of the provider's screen: the user asked to go back instead.
        /// </summary>
        public bool GotoControllerUrl { get; protected set; }

        public bool GotoProvider { get; protected set; }

        protected ProviderHandler(IdentityProvider provider)
        {
            Provider = provider;
        }

        public virtual void CleanUp()
        {
        }

        public virtual void CleanTokenRenewal()
        {
        }

        /// <summary>
        /// Obtains a new provider token and calls done when finished, with or without a token.
        /// </summary>
        public abstract void RenewToken(int timeLeft, Action done, bool useUi = true);

        public abstract void DisplayErrorMessage(ErrorMessage error);

        public abstract IRemedyAction CreateEnterPasswordAction(string message, RemedyProperties remedyProperties);
    }
}
