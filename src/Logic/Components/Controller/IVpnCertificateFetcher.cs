using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    public interface IVpnCertificateFetcher
    {
        /// <summary>
        /// Returns the VPN certificate the controller signs for the given public key.
        /// </summary>
        string SignVpnCertificate(ClaimsToken token, string rsaPublicKey);
    }
}
