using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// Login values preset for a client running in service mode.
    /// </summary>
    public interface IConfiguratorManager
    {
        string ServiceAuthenticationCertificateName { get; }
        string ServiceControllerUrl { get; }
        string ServiceProvider { get; }

        Credentials GetCredentials();
    }
}
