using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    public interface ICaCertificateFetcher
    {
        /// <summary>
        /// The address is passed in because this fetcher is not tied to one controller.
        /// </summary>
        string GetCaCertificate(ControllerUrl controllerUrl);

        string GetNextCaCertificate(ClaimsToken claimsToken);
    }
}
