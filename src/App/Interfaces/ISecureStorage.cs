using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    public interface ISecureStorage
    {
        void Wipe();

        /// <summary>
        /// Null when no credentials are stored.
        /// </summary>
        Credentials FetchCredentials();
        void StoreCredentials(Credentials credentials);
        void RemoveCredentials();

        /// <summary>
        /// Null when no certificate is stored under that name.
        /// </summary>
        SecureCertificate FetchClientCertificate(string certificateName);

        void StoreClientCertificate(SecureCertificate certificate);
        void RemoveClientCertificate(string certificateName);
        List<string> ClientCertificateNames();

        string FetchOnBoardingCookie(string key);
        void StoreOnBoardingCookie(string key, string cookie);

        /// <summary>
        /// Null when no CA certificate is stored for the controller host.
        /// </summary>
        string FetchCaCertificate(string controllerHost);
        void StoreCaCertificate(string controllerHost, string caCertificate);

        /// <summary>
        /// Null when no successor CA certificate is stored for the controller host.
        /// </summary>
        string FetchNextCaCertificate(string controllerHost);
        void StoreNextCaCertificate(string controllerHost, string caCertificate);

        /// <summary>
        /// Makes the next CA certificate of the host its CA certificate and moves the on-boarding
        /// cookies keyed by the old prefix to the new one.
        /// </summary>
        void MigrateNextCaCertificate(string controllerHost, string oldOnBoardingPrefix, string newOnBoardingPrefix);
    }
}
