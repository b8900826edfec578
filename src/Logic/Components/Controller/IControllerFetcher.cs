using System;
using System.Collections.Generic;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// The fetcher is disposable, so whoever creates one disposes it when done with it.
    /// </summary>
    public interface IControllerFetcher : IDisposable
    {
        string GetNextCaCertificate(ClaimsToken claimsToken);
        /// <summary>
        /// Takes no address, unlike ICaCertificateFetcher. The factory hands each fetcher its
        /// controller address when it is built.
        /// </summary>
        string GetCaCertificate();

        List<IdentityProvider> GetProviderNames();
        IdentityProvider GetProviderByName(string name);
        IdentityProvider GetProviderById(Guid id);

        string SignVpnCertificate(ClaimsToken token, string rsaPublicKey);
        List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload);

        AuthenticationResponse GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken,
            string onBoardingCookie);
        ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken);
        ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info);
        ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info);
        /// <summary>
        /// LoginLogic passes 60 here while waiting on a push approval, and 0 for a typed code or a
        /// security key.
        /// </summary>
        AuthenticationResponse OnBoardWithOtp(IdentityProvider provider, DeviceInfo deviceInfo, string otp,
            string radiusState, int timeout);

        IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password);
        IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo);

        AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken);
    }
}
