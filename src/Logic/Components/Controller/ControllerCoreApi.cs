/*
 * Holds one controller fetcher at a time and forwards most requests to it, throwing
 * InvalidOperationException when none is installed. Fetchers come from a factory given an API
 * version, controller URL, CA certificate and the connection timeout passed at construction;
 * Initialize uses version 4, while ReinitializeFetcher takes any version. When a controller
 * reports an incompatible version, GetCaCertificate retries with a throwaway fetcher at the
 * reported maximum version, and RetrieveProviderNames replaces the installed fetcher with one at
 * that version.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Factory;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerCoreApi : IVpnCertificateFetcher, ICaCertificateFetcher
    {
        /// <summary>
        /// Null until Initialize or ReinitializeFetcher runs and again after CleanUp; IsInitialized
        /// and CheckInitialized both test this field.
        /// </summary>
        private IControllerFetcher _implementation;
        private readonly ControllerFetcherFactory _factory;
        private readonly int _connectionTimeout;

        /// <summary>
        /// Version used by Initialize and by the first attempt of GetCaCertificate; other versions
        /// come from a controller's incompatibility report or a ReinitializeFetcher caller.
        /// </summary>
        private int ApiVersionInUse => 4;

        public bool IsInitialized => _implementation != null;

        public ControllerCoreApi(int connectionTimeout)
        {
            _connectionTimeout = connectionTimeout;
            _factory = new ControllerFetcherFactory();
        }

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            ReinitializeFetcher(controllerUrl, ApiVersionInUse, caCertificate);
        }

        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCert)
        {
            // The previous fetcher is disposed and dropped before being replaced, so only one stays
            // open at a time and a failed replacement leaves none.
            CleanUp();
            _implementation = CreateFetcherImpl(controllerUrl, apiVersion, caCert);
        }

        public void CleanUp()
        {
            if (_implementation != null)
            {
                // Disposed before being nulled so its resources are released; a second CleanUp
                // finds null and does nothing.
                _implementation.Dispose();
                _implementation = null;
            }
        }

        private void CheckInitialized()
        {
            if (_implementation == null)
            {
                throw new InvalidOperationException("Controller API is not initialized");
            }
        }

        /// <summary>
        /// Builds both the installed fetcher and GetCaCertificate's temporary one, which gets a
        /// null CA certificate.
        /// </summary>
        private IControllerFetcher CreateFetcherImpl(ControllerUrl controllerUrl, int apiVersion, string caCert)
        {
            return _factory.CreateControllerFetcher(apiVersion, controllerUrl, caCert, _connectionTimeout);
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            CheckInitialized();
            return _implementation.GetNextCaCertificate(claimsToken);
        }

        /**
         * Returns the controller root certificate. Does not pin SSL.
         */
        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            try
            {
                // Example: if version 4 is refused and the exception reports MaxVersion 3, the
                // request is repeated once with a version-3 fetcher; an incompatibility from that
                // second attempt propagates.
                return GetCaCertificate(controllerUrl, ApiVersionInUse);
            }
            catch (ControllerApiVersionIncompatibleException e)
            {
                return GetCaCertificate(controllerUrl, e.MaxVersion);
            }
        }

        private string GetCaCertificate(ControllerUrl controllerUrl, int apiVersion)
        {
            // The temporary fetcher is disposed after the call and never replaces the installed
            // one, so this works before Initialize.
            using (var tempFetcher = CreateFetcherImpl(controllerUrl, apiVersion, null))
            {
                return tempFetcher.GetCaCertificate();
            }
        }

        public List<IdentityProvider> RetrieveProviderNames(ControllerUrl controllerUrl, string caCert)
        {
            Log.Info("Retrieving provider names from controller.");
            try
            {
                return GetProviderNames();
            }
            catch (ControllerApiVersionIncompatibleException e)
            {
                // The replacement fetcher stays installed, so later calls also use the version the
                // controller reported.
                ReinitializeFetcher(controllerUrl, e.MaxVersion, caCert);
                return RetrieveProviderNames(controllerUrl, caCert);
            }
        }

        private List<IdentityProvider> GetProviderNames()
        {
            CheckInitialized();
            return _implementation.GetProviderNames();
        }

        /// <summary>
        /// This and the forwarding methods below check for a fetcher first, so calling them before
        /// Initialize or after CleanUp throws InvalidOperationException.
        /// </summary>
        public IdentityProvider GetIdentityProviderByName(string name)
        {
            CheckInitialized();
            return _implementation.GetProviderByName(name);
        }

        public IdentityProvider GetIdentityProviderById(Guid id)
        {
            CheckInitialized();
            return _implementation.GetProviderById(id);
        }

        public string SignVpnCertificate(ClaimsToken token, string rsaPublicKey)
        {
            CheckInitialized();
            return _implementation.SignVpnCertificate(token, rsaPublicKey);
        }

        public List<DeviceScriptFileContract> DownloadScripts(
            ClaimsToken claimsToken,
            IEnumerable<string> scriptsToDownload
        )
        {
            CheckInitialized();
            return _implementation.DownloadScripts(
                claimsToken,
                scriptsToDownload
            );
        }

        public AuthenticationResponse GetClaimsToken(
            IdentityProvider provider,
            DeviceInfo deviceInfo,
            ClaimsToken claimsToken,
            string onBoardingCookie
        )
        {
            CheckInitialized();
            return _implementation.GetClaimsToken(
                provider,
                deviceInfo,
                claimsToken,
                onBoardingCookie
            );
        }

        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            CheckInitialized();
            return _implementation.RefreshClaimsToken(claimsToken);
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            CheckInitialized();
            return _implementation.GetEnterPasswordClaimsToken(claimsToken, info);
        }

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            CheckInitialized();
            return _implementation.GetOtpAuthenticationClaimsToken(claimsToken, info);
        }

        public AuthenticationResponse OnBoardWithOtp(IdentityProvider provider, DeviceInfo deviceInfo, string otp, string radiusState, int timeout)
        {
            CheckInitialized();
            return _implementation.OnBoardWithOtp(provider, deviceInfo, otp, radiusState, timeout);
        }

        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            CheckInitialized();
            return _implementation.InitializeOtpSeed(claimsToken, providerId, password);
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            CheckInitialized();
            return _implementation.InitializeOnBoardingOtpSeed(provider, deviceInfo);
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken)
        {
            CheckInitialized();
            return _implementation.Authorize(
                claimsToken,
                untrustedClaimsToken
            );
        }
    }
}
