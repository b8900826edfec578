using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    public interface IVpnCertificateFetcher
    {
        /// <summary>
        /// Has the same signature as IControllerFetcher.SignVpnCertificate, so one fetcher can
        /// serve both.
        /// </summary>
        string SignVpnCertificate(ClaimsToken token, string rsaPublicKey);
    }
}
