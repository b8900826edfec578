using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface ICertificateProvider
    {
        string CaCertificate { get; set; }

        CertificationForceUpdate CertificationForceUpdate { get; set; }

        string VpnCertificatePkcs12 { get; }

        bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ClaimsToken claimsToken,
            ISecureStorage secureStorage, string certificateName);

        void RemoveClientCertificate(ControllerUrl controllerUrl);

        /// <summary>
        /// Call before setting CaCertificate; without a controller host the setter does not persist
        /// the CA.
        /// </summary>
        void UseController(ControllerUrl controllerUrl);
    }
}
