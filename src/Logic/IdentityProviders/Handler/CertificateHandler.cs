using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// The user picks a certificate with a private key from the CurrentUser/My store; its key signs
    /// fresh data. The screen is shown even without useUi.
    /// </summary>
    public class CertificateHandler : ProviderHandler
    {
        private readonly IActionCenterProvider _actionCenter;
        private CertificateLoginAction _action;
        private Action _done;
        private string _certificateId;

        public CertificateHandler(CertificateIdentityProvider provider, IActionCenterProvider actionCenter) : base(provider)
        {
            _actionCenter = actionCenter;
        }

        public override void CleanUp()
        {
            if (_action != null)
            {
                _actionCenter.RemoveRequest(_action);
                _action = null;
            }
        }

        public override void RenewToken(int timeLeft, Action done, bool useUi = true)
        {
            // done runs only after a signature is made or another route is picked; a certificate
            // that cannot sign reopens the screen instead.
            _done = done;
            // Cleared so a route chosen on an earlier screen does not carry into this renewal.
            GotoControllerUrl = false;
            GotoProvider = false;
            Show(null);
        }

        public override void DisplayErrorMessage(ErrorMessage error) => Show(error);

        public override IRemedyAction CreateEnterPasswordAction(string message, RemedyProperties remedyProperties)
        {
            // Copied now, so the password action signs with the certificate chosen at this moment
            // even if the field changes later.
            var id = _certificateId;
            return new EnterPasswordCertificateAction(message, remedyProperties, () => Sign(id));
        }

        private void Show(ErrorMessage error)
        {
            // One action per handler, subscribed once; later calls reuse it so OnUserInput is
            // never attached twice.
            if (_action == null)
            {
                _action = new CertificateLoginAction { IdentityProviderName = Provider.Name };
                _action.OnUserInput += OnUserInput;
            }

            using (var store = OpenStore())
            {
                // Re-read on every show, so certificates added or removed meanwhile appear; only
                // ones with a private key can sign.
                _action.Certificates = store.Certificates.Where(certificate => certificate.HasPrivateKey).Select(certificate =>
                    new SecureCertificate { Id = certificate.Thumbprint, Name = certificate.GetNameInfo(X509NameType.SimpleName, false) }).ToList();
            }

            // Keeps the earlier choice selected by thumbprint; null when it is gone from the store
            // or none was made.
            _action.SelectedCertificate = _action.Certificates.Find(certificate => certificate.Id == _certificateId);
            _action.ErrorMessage = error;
            _actionCenter.RequestNewInput(_action);
        }

        private void OnUserInput()
        {
            // CleanUp sets the field to null; input arriving after that is ignored.
            var action = _action;
            if (action == null)
            {
                return;
            }

            GotoControllerUrl = action.GotoControllerUrl;
            GotoProvider = action.GotoProvider;
            if (!GotoControllerUrl && !GotoProvider)
            {
                try
                {
                    // A certificate that is missing or cannot sign throws here and reaches the
                    // catch below.
                    _certificateId = action.SelectedCertificate?.Id;
                    ((CertificateIdentityProvider) Provider).SignedData = Sign(_certificateId);
                }
                catch (CryptographicException)
                {
                    // done is not called on this path; the screen shows again with the error so
                    // the user can pick another certificate.
                    Show(new ErrorMessage(I18NHelper.Localize("Login.CertificateUnusable")));
                    return;
                }
            }

            _done?.Invoke();
        }

        /// <summary>
        /// Signs the time and a random nonce with RSA-SHA256, so no signature is sent twice.
        /// </summary>
        private static SignedData Sign(string thumbprint)
        {
            using (var store = OpenStore())
            {
                // A null thumbprint becomes an empty search, which finds nothing and so reaches
                // the throw below.
                var certificate = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint ?? "", false).FirstOrDefault();
                using (var key = certificate?.GetRSAPrivateKey() ?? throw new CryptographicException("No certificate with an RSA key was chosen."))
                {
                    // The signed text is the round-trip UTC time, a space, then 16 random bytes as
                    // 24 Base64 characters.
                    var data = Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("o") + " " + Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)));
                    return new SignedData
                    {
                        Certificate = certificate.ExportCertificatePem(),
                        Data = Convert.ToBase64String(data),
                        Signature = Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    };
                }
            }
        }

        private static X509Store OpenStore()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store;
        }
    }
}
