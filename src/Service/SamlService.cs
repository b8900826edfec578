using Shared.Client.Service.Common.Contracts;

namespace Shared.Client.Service
{
    /// <summary>
    /// Handler for the local form server: a posted SAML form is passed on to the subscribers.
    /// </summary>
    public class SamlService
    {
        public event System.Action<SamlTokenContract> OnSamlTokenReceived;

        /// <summary>
        /// A missing form raises nothing.
        /// </summary>
        public void Post(SamlTokenContract form)
        {
            if (form == null)
            {
                return;
            }

            OnSamlTokenReceived?.Invoke(form);
        }
    }
}
