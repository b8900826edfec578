using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.App
{
    // The values of a service-mode client's setControllerUrl and login.
    public class ConfiguratorManager : IConfiguratorManager
    {
        private Credentials _credentials;

        public string ServiceControllerUrl { get; private set; }

        public string ServiceProvider { get; private set; }

        public string ServiceAuthenticationCertificateName => _credentials?.Username;

        // Counts the login calls; each one's values answer each login screen once.
        public int Version { get; private set; }

        public bool HasValues => Version > 0;

        public Credentials GetCredentials() => _credentials;

        public void SetControllerUrl(string controllerUrl) => ServiceControllerUrl = controllerUrl;

        public void Login(string username, string password, string providerName)
        {
            _credentials = new Credentials(username, password);
            ServiceProvider = providerName;
            Version++;
        }
    }
}
