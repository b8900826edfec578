using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Holds the controller CA certificate and the client's VPN certificate.
    /// </summary>
    public interface ICertificateProvider
    {
        string CaCertificate { get; set; }

        CertificationForceUpdate CertificationForceUpdate { get; set; }

        /// <summary>
        /// The VPN certificate last retrieved, with its key, as base64 PKCS#12; null when none.
        /// </summary>
        string VpnCertificatePkcs12 { get; }

        bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ClaimsToken claimsToken,
            ISecureStorage secureStorage, string certificateName);

        void RemoveClientCertificate(ControllerUrl controllerUrl);

        /// <summary>
        /// Makes that controller the one whose CA certificate is loaded and stored.
        /// </summary>
        void UseController(ControllerUrl controllerUrl);
    }
}
