using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    public interface ISecureStorage
    {
        void Wipe();
        void RemoveCredentials();

        /// <summary>
        /// Null when no certificate is stored under that name.
        /// </summary>
        SecureCertificate FetchClientCertificate(string certificateName);

        string FetchOnBoardingCookie(string key);
        void StoreOnBoardingCookie(string key, string cookie);

        /// <summary>
        /// Null when no successor CA certificate is stored for the controller host.
        /// </summary>
        string FetchNextCaCertificate(string controllerHost);

        /// <summary>
        /// Moves the entries keyed by the old on-boarding prefix to the new one.
        /// </summary>
        void MigrateNextCaCertificate(string controllerHost, string oldOnBoardingPrefix, string newOnBoardingPrefix);
    }
}
