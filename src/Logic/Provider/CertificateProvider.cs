using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Provider
{
    public class CertificateProvider : ICertificateProvider
    {
        private const int RsaKeySize = 2048;

        private readonly ISecureStorage _secureStorage;
        private string _controllerHost;
        private string _caCertificate;
        private string _vpnCertificateName;

        public CertificateProvider(ISecureStorage secureStorage)
        {
            _secureStorage = secureStorage;
        }

        public CertificationForceUpdate CertificationForceUpdate { get; set; }

        /// <summary>
        /// Null until RetrieveVpnCertificate has reused or stored a certificate; read from storage
        /// on each access.
        /// </summary>
        public string VpnCertificatePkcs12 =>
            _vpnCertificateName == null ? null : _secureStorage.FetchClientCertificate(_vpnCertificateName)?.Pkcs12;

        public string CaCertificate
        {
            get => _caCertificate;
            set
            {
                _caCertificate = value;
                // Persisted per controller host only once UseController has set one; setting null
                // clears the field but leaves storage as it is.
                if (_controllerHost != null && value != null)
                {
                    _secureStorage.StoreCaCertificate(_controllerHost, value);
                }
            }
        }

        public void UseController(ControllerUrl controllerUrl)
        {
            _controllerHost = controllerUrl.Url.Host;
            // Loads the CA stored for this host, or null if none, replacing any CA of the previous
            // host.
            _caCertificate = _secureStorage.FetchCaCertificate(_controllerHost);
        }

        public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ClaimsToken claimsToken,
            ISecureStorage secureStorage, string certificateName)
        {
            var stored = secureStorage.FetchClientCertificate(certificateName);
            // Reused only when no renewal is forced and the stored PKCS#12 still opens, holds its
            // private key and has not expired.
            if (stored != null && CertificationForceUpdate != CertificationForceUpdate.VpnCert && IsUsable(stored))
            {
                Log.Info($"Reusing the stored VPN certificate '{certificateName}'.");
                _vpnCertificateName = certificateName;
                return true;
            }

            try
            {
                // Only the public key goes to the fetcher; the private key is joined to the
                // returned certificate and stored with it.
                using (var rsa = RSA.Create(RsaKeySize))
                {
                    var pem = fetcher.SignVpnCertificate(claimsToken, rsa.ExportSubjectPublicKeyInfoPem());
                    using (var certificate = X509Certificate2.CreateFromPem(pem))
                    using (var withKey = certificate.CopyWithPrivateKey(rsa))
                    {
                        secureStorage.StoreClientCertificate(new SecureCertificate
                        {
                            Id = withKey.Thumbprint,
                            Name = certificateName,
                            Pkcs12 = Convert.ToBase64String(withKey.Export(X509ContentType.Pkcs12))
                        });
                    }
                }
                // The force flag is cleared only after a new certificate is stored, so a failed
                // attempt renews again next time.
                CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                _vpnCertificateName = certificateName;
                Log.Info($"New VPN certificate '{certificateName}' stored.");
                return true;
            }
            catch (Exception e) when (e is IOException || e is HttpException || e is CryptographicException || e is ArgumentException)
            {
                Log.Error($"Getting a VPN certificate has failed. Reason: {e.Message}");
                return false;
            }
        }

        public void RemoveClientCertificate(ControllerUrl controllerUrl)
        {
            if (controllerUrl?.Url == null)
            {
                return;
            }
            // An empty name gives the suffix shared by every certificate of this controller; all
            // stored names ending with it are removed, ignoring case.
            var suffix = ControllerCertificate.CreateCertificateStorageName(controllerUrl, string.Empty);
            foreach (var name in _secureStorage.ClientCertificateNames())
            {
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    _secureStorage.RemoveClientCertificate(name);
                }
            }
        }

        private static bool IsUsable(SecureCertificate stored)
        {
            try
            {
                using (var certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(stored.Pkcs12), null))
                {
                    // NotAfter is in local time; comparing in UTC keeps the expiry check right
                    // whatever the machine's time zone.
                    return certificate.HasPrivateKey && certificate.NotAfter.ToUniversalTime() > DateTime.UtcNow;
                }
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException || e is ArgumentNullException)
            {
                // Bad Base64, a null PKCS#12 or an unreadable file counts as unusable, so a new
                // certificate is fetched.
                return false;
            }
        }
    }
}
