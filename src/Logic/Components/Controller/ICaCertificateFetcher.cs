using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    public interface ICaCertificateFetcher
    {
        /// <summary>
        /// The controller root certificate, fetched without pinning.
        /// </summary>
        string GetCaCertificate(ControllerUrl controllerUrl);

        /// <summary>
        /// The successor of the current CA certificate, if the controller announces one.
        /// </summary>
        string GetNextCaCertificate(ClaimsToken claimsToken);
    }
}
