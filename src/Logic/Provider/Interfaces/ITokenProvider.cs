using System;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface ITokenProvider
    {
        event Action<ClaimsToken> OnClaimsTokenUpdated;
        /// <summary>
        /// Carries the new authorization data; SiteStatusProvider ignores a null value.
        /// </summary>
        event Action<AuthorizationData> OnEntitlementTokensUpdated;

        ClaimsToken ClaimsToken { get; set; }

        AuthorizationData AuthorizationData { get; set; }

        TokenValidity ClaimsTokenValidity { get; set; }

        TokenValidity EntitlementTokensValidity { get; set; }

        EntitlementToken GetEntitlementToken(string siteName);

        void UpdateTokenId(string tokenId, int timeLeft);

        void CleanUp();
    }
}
