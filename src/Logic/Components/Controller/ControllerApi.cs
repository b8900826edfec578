/*
 * Wraps a ControllerCoreApi with the app's secure storage, certificate provider, token provider
 * and untrusted-claims handler, so that each controller call reads its inputs from that shared
 * state and writes its results back to it. Authentication runs through UpdateClaimsToken. It looks
 * up a stored on-boarding cookie, asks the core API for a claims token and passes the response to
 * HandlePostAuthentication, which stores the new cookie and claims token, refreshes the DNS, FIPS
 * and inactivity settings and starts the device-claims update. Entitlement, VPN certificate, OTP
 * and password calls then read the claims token stored there. The core API needs a fetcher,
 * installed by ReinitializeFetcher or MigrateNextCaCertificate, before its checked calls work, and
 * CleanUp drops the fetcher along with the DNS and FIPS state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Factory;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Service.AppConnection;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Utility;
using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerApi : IRemedyActionHandler, IControllerApi
    {
        // Delegates
        public event FipsEnabledConfigUpdated OnFipsEnabledChanged;

        /// <summary>
        /// Raised with no arguments only when an authentication response yields DNS settings that
        /// differ from the stored ones; CleanUp resets the settings without raising it.
        /// </summary>
        public event DnsSettingsChanged OnDnsSettingsChanged;
        
        /// <summary>
        /// Holds on-boarding cookies, CA certificates and client certificates; on-boarding keys are
        /// built from the current CA certificate, so MigrateNextCaCertificate has to move them when
        /// the CA changes.
        /// </summary>
        private readonly ISecureStorage _secureStorage;
        /// <summary>
        /// Supplies the CA certificate handed to the core API when fetchers are built here and used
        /// in on-boarding cookie keys; MigrateNextCaCertificate replaces it.
        /// </summary>
        private readonly ICertificateProvider _certificateProvider;
        /// <summary>
        /// Shared holder of the claims token and authorization data; HandlePostAuthentication,
        /// ValidateOtp and ValidateEnterPassword write the claims token, and the other controller
        /// calls read it.
        /// </summary>
        private readonly ITokenProvider _tokenProvider;
        /// <summary>
        /// Provides the untrusted claims token sent with Authorize and runs the device-claims
        /// update after each authentication.
        /// </summary>
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;

        // Public
        public bool IsInitialized => CoreApi.IsInitialized;
        /// <summary>
        /// Created once in the constructor and kept for the object's lifetime; only the fetcher
        /// inside it is swapped or dropped.
        /// </summary>
        public ControllerCoreApi CoreApi { get; }
        /// <summary>
        /// Set from each authentication response; CleanUp forces it back to false without raising
        /// OnFipsEnabledChanged.
        /// </summary>
        public bool FipsEnabled { get; private set; }
        /// <summary>
        /// Replaced only through UpdateDnsSettings and reset to its default by CleanUp.
        /// </summary>
        public DnsSettings DnsSettings { get; private set; }
        /// <summary>
        /// Copied from each authentication response; CleanUp leaves it unchanged.
        /// </summary>
        public int InactivityTimeoutMinutes { get; private set; }

        /// <summary>
        /// The core API starts without a fetcher, so IsInitialized stays false until
        /// ReinitializeFetcher or MigrateNextCaCertificate installs one.
        /// </summary>
        public ControllerApi(
            ISecureStorage secureStorage,
            ICertificateProvider certificateProvider,
            ITokenProvider tokenProvider,
            IUntrustedClaimsHandler untrustedClaimsHandler,
            int connectionTimeout
        )
        {
            CoreApi = new ControllerCoreApi(connectionTimeout);
            _secureStorage = secureStorage;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;
        }


        // Clean up current connection info
        public void CleanUp()
        {
            // Disposes and drops the fetcher, so later checked core calls throw until a new one is
            // installed.
            CoreApi.CleanUp();
            _untrustedClaimsHandler.CleanUp();
            DnsSettings = default(DnsSettings);
            // FIPS and encrypted tunnel must be disabled once disconnected
            FipsEnabled = false;
        }

        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion)
        {
            // Uses the certificate provider's current CA certificate, so after
            // MigrateNextCaCertificate the migrated certificate is the one pinned.
            CoreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }


        // Get all remote provider names from controller
        public List<IdentityProvider> RetrieveProviderNames(ControllerUrl controllerUrl)
        {
            // If the controller reports an incompatible API version, the core API keeps a fetcher
            // built for the controller's maximum version installed and retries with it.
            return CoreApi.RetrieveProviderNames(controllerUrl, _certificateProvider.CaCertificate);
        }

        public IdentityProvider FetchIdentityProviderByName(string name)
        {
            return CoreApi.GetIdentityProviderByName(name);
        }

        public IdentityProvider FetchIdentityProviderById(Guid id)
        {
            return CoreApi.GetIdentityProviderById(id);
        }

        // Authenticate user and update to a new local id claim token
        public PostAuthenticationResponse UpdateClaimsToken(DeviceInfo deviceInfo, IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");

            // The on-boarding cookie key is derived from this CA certificate, so cookies stored
            // under one CA are not found under another until migrated.
            var caCertificate = _certificateProvider.CaCertificate;

            // On-Boarding cookie might be stored, retrieve it for current controller
            var onBoardingCookieKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCertificate, provider, deviceInfo, true);
            // Stays null when no key can be built; HandlePostAuthentication then also skips
            // storing any new cookie.
            string onBoardingCookie = null;
            if (onBoardingCookieKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingCookieKey}' from secure storage.");
                onBoardingCookie = _secureStorage.FetchOnBoardingCookie(onBoardingCookieKey);
                // migration mechanism for old on-boarding cookie keys
                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    // Repeats the lookup with the old key format (last argument false); a hit is
                    // copied under the new key so the next lookup succeeds on the first try.
                    var onBoardingCookieKeyOld = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCertificate, provider, deviceInfo, false);
                    onBoardingCookie = _secureStorage.FetchOnBoardingCookie(onBoardingCookieKeyOld);
                    if (!string.IsNullOrEmpty(onBoardingCookie))
                    {
                        Log.Info("Found on-boarding cookie with old format. Migrate to new format.");
                        // persist with the new key format
                        _secureStorage.StoreOnBoardingCookie(onBoardingCookieKey, onBoardingCookie);
                    }
                    else
                    { 
                        Log.Info("No on-boarding cookie found.");
                        // Turns an empty string into null so the core API receives no cookie
                        // rather than an empty one.
                        onBoardingCookie = null;
                    }
                }
                else 
                { 
                    Log.Info($"On-boarding cookie available for '{onBoardingCookieKey}'.");
                }
            }
            
            // Create a new claims token with info about current user and device
            var authenticationResponse = CoreApi.GetClaimsToken(
                provider,
                deviceInfo,
                _tokenProvider.ClaimsToken,
                onBoardingCookie
            );
            // Finally, parse the response
            var postAuthenticationResponse = HandlePostAuthentication(authenticationResponse, onBoardingCookieKey);

            // Set up ready for another authentication 
            provider.DiscardToken();

            // Carries only a possible password-expiration warning; the claims token and settings
            // are already stored by HandlePostAuthentication.
            return postAuthenticationResponse;
        }

        public AuthorizationData UpdateEntitlementTokens()
        {
            Log.Info("Retrieving entitlement tokens.");
            // Exceptions from the core API are not caught here and reach the caller unchanged.
            var authorize = CoreApi.Authorize(
                _tokenProvider.ClaimsToken,
                _untrustedClaimsHandler.UntrustedClaimsToken
            );

            var tokens = authorize.Tokens;
            // With an empty token list the token provider keeps its previous authorization data,
            // yet the new response is still returned.
            if (tokens.Count > 0)
            {
                Log.Info($"{tokens.Count} new entitlement token(s) retrieved.");
                foreach (var entitlement in authorize.UiInfos)
                {
                    Log.Info($"Entitlements for '{entitlement.SiteName}': {string.Join(", ", entitlement.Entitlements.Select(e => e.DisplayName))}");
                }
                _tokenProvider.AuthorizationData = authorize;
            }
            return authorize;
        }
        
        public bool UpdateVpnCertificate(ControllerUrl controllerUrl)
        {
            Log.Info("Retrieving VPN certificate.");
            // _tokenProvider.ClaimsToken is returned if the token is non-expired. It will be null otherwise
            var distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            // A missing claims token, or one without a distinguished name, is recorded as expired
            // and no certificate is requested.
            if (string.IsNullOrEmpty(distinguishedName))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }
            
            // The distinguished name checked above is needed for the storage name the certificate
            // is filed under.
            if (!RetrieveVpnCertificate(controllerUrl))
            {
                Log.Warn("[InternalProcess: RetrieveVpnCertificate failed]");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the claims token again without a null check, so it relies on UpdateVpnCertificate
        /// having just confirmed a distinguished name.
        /// </summary>
        private bool RetrieveVpnCertificate(ControllerUrl controllerUrl)
        {
            var distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
            var certificateName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, distinguishedName);
            return _certificateProvider.RetrieveVpnCertificate(
                CoreApi,
                _tokenProvider.ClaimsToken,
                _secureStorage,
                certificateName
            );
        }


        /// <summary>
        /// Stores the results of a successful authentication: the on-boarding cookie (only when
        /// both the cookie and a key exist), the claims token, then DNS, FIPS and inactivity
        /// settings, and finally starts the device-claims update.
        /// </summary>
        public PostAuthenticationResponse HandlePostAuthentication(AuthenticationResponse authenticationResponse, string onBoardingKey)
        {
            var result = new PostAuthenticationResponse();

            // If on-boarding cookie is part of authentication response, store it
            if (authenticationResponse.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationResponse.OnBoardingCookie);
            }

            // If password warning received, returning the reason with the authentication confirmation
            if (authenticationResponse.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                result.PasswordWarning = authenticationResponse.PasswordWarning;
            }

            // The response must carry a claims token, since its Info is read for this log line.
            Log.Info($"Authentication succeeded. " +
                     $"Claims Token: [{authenticationResponse.ClaimsToken.Info}], " +
                     $"On-demand Claims: [{authenticationResponse.OnDemandClaims.ToArrayString()}], " +
                     $"Device Scripts: [{authenticationResponse.DeviceScriptChecksums.ToArrayString()}]");

            // Stored before the DNS and FIPS handlers run, so listeners of those events already
            // see the new claims token.
            _tokenProvider.ClaimsToken = authenticationResponse.ClaimsToken;
            
            UpdateDnsSettings(authenticationResponse);
            UpdateFipsSettings(authenticationResponse.FipsEnabled);
            InactivityTimeoutMinutes = authenticationResponse.InactivityTimeoutMinutes;

            // Any script download the handler triggers through this callback uses the claims token
            // captured from this response, not whatever the token provider holds at that time.
            _untrustedClaimsHandler.RunDeviceClaimsUpdate(
                authenticationResponse.OnDemandClaims,
                authenticationResponse.DeviceScriptChecksums,
                scriptsToDownload => CoreApi.DownloadScripts(
                    authenticationResponse.ClaimsToken,
                    scriptsToDownload
                )
            );

            return result;
        }

        // Reinitialize with the next CA certificate stored in the system.
        public bool MigrateNextCaCertificate(ControllerUrl controllerUrl)
        {
            Log.Info($"SSL certificate of controller '{controllerUrl.Url.Host}' was not accepted. Trying the next CA certificate stored in the system.");

            // The next certificate is looked up per controller host; when none exists, the
            // forced-update flag is reset to NoUpdate and false is returned.
            var nextCaCertificate = _secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
            if (nextCaCertificate == null)
            {
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");
                return false;
            }

            // Initialize core api with the next certificate
            CoreApi.Initialize(controllerUrl, nextCaCertificate);
            Log.Info("Next CA certificate is in use. Migrating storage.");

            // Migrate secure storage
            var oldOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            // Both prefixes are computed before the certificate provider's CA is replaced below;
            // doing that assignment first would make old and new prefixes identical and the
            // storage migration would move nothing.
            var newOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
            _secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, oldOnBoardingPrefix, newOnBoardingPrefix);

            // Update certificates, will force the application to obtain a new VPN certificate
            _certificateProvider.CaCertificate = nextCaCertificate;
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;

            return true;
        }

        /// <summary>
        /// Returns true only when the core API produced a seed; connection and HTTP failures are
        /// logged and give false with otpSeed null, while any other exception propagates.
        /// </summary>
        public bool InitializeOtpSeed(
            IdentityProvider identityProvider,
            Guid providerId,
            out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");
            otpSeed = null;
            try
            {
                // The password is sent only for a CredentialProvider; any other provider sends
                // null.
                otpSeed = CoreApi.InitializeOtpSeed(
                    _tokenProvider.ClaimsToken,
                    providerId,
                    (identityProvider as CredentialProvider)?.Credentials.Password
                );
                if (otpSeed != null)
                {
                    return true;
                }
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during OTP seed initialization has failed. Reason: {e.Message}");
            }
            catch (HttpException httpException)
            {
                Log.Error($"Request to controller during OTP initialization has been rejected. Reason: (HTTP {httpException.StatusCode}) {httpException.Message}");
            }

            return false;
        }

        /// <summary>
        /// Unlike InitializeOtpSeed, failures become ErrorMessageException: connection errors keep
        /// their own message, HTTP rejections get the generic internal-error text; controllerUrl
        /// appears only in the logs.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(
            ControllerUrl controllerUrl,
            DeviceInfo deviceInfo,
            IdentityProvider provider
        )
        {
            Log.Info("Initializing on-boarding OTP seed.");
            try
            {
                return CoreApi.InitializeOnBoardingOtpSeed(
                    provider,
                    deviceInfo
                );
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{controllerUrl}' during on-boarding OTP seed initialization has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message, false);
            }
            catch (HttpException httpException)
            {
                Log.Error($"Request to controller '{controllerUrl}' during on-boarding OTP initialization has been rejected. Reason: (HTTP {httpException.StatusCode}) {httpException.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError, false);
            }
        }

        /// <summary>
        /// Exchanges an OTP for a new claims token and stores it; cancellation is checked only
        /// after the controller replies, so a token obtained after cancelling is dropped, and each
        /// failure ends in an exception.
        /// </summary>
        public void ValidateOtp(
            IdentityProvider identityProvider,
            OtpRequestInformation info,
            ref bool canceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");

            // Checked here so a missing fetcher becomes a user-facing connection error instead of
            // the core API's InvalidOperationException.
            if (!CoreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError, false);
            }

            // get OTP from provider for password-fallback
            if (info.SendPassword)
            {
                // Overwrites info.Otp with the password, or with null when the provider is not a
                // CredentialProvider.
                info.Otp = (identityProvider as CredentialProvider)?.Credentials.Password;
            }

            try
            {
                var newClaimsToken = CoreApi.GetOtpAuthenticationClaimsToken(
                    _tokenProvider.ClaimsToken,
                    info
                );

                // in case canceled, do nothing
                if (canceled)
                {
                    Log.Info("Successfully got a new claims token with OTP for " + info.RemedyProperties.ClaimSuffix +
                             " but the OTP was canceled by user, so discarding it.");
                    return;
                }

                // in case of successful attempt, reset evaluation
                if (newClaimsToken != null)
                {
                    Log.Info("Successfully got a new claims token with OTP for " + info.RemedyProperties.ClaimSuffix +
                             ".");
                    // new claimsToken recieved and stored
                    _tokenProvider.ClaimsToken = newClaimsToken;
                    return;
                }

                // Otherwise, show generic error
                throw new ErrorMessageException(DisplayMessages.InternalError, false);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during OTP authentication has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message, false);
            }
            catch (HttpException httpException)
            {
                string radiusError = null;

                // Only a 401 body is parsed as a controller error contract; its Message is carried
                // into whichever exception is thrown below.
                if (httpException.StatusCode == (int) HttpStatusCode.Unauthorized)
                {
                    var errorContract = Utility.Json.Serializer.ToObject<ControllerErrorContract>(httpException.Body);
                    radiusError = errorContract.Message;
                }

                // With info.State set, both 401 and 500 lead to RadiusReinitializeException; for a
                // 500 the extra error text is null because only 401 bodies are parsed.
                if (info.State != null && (httpException.StatusCode == (int) HttpStatusCode.Unauthorized ||
                    httpException.StatusCode == (int) HttpStatusCode.InternalServerError))
                {
                    throw new RadiusReinitializeException(httpException, radiusError);
                }

                Log.Error(
                    $"Request to controller during OTP authentication has been rejected. Reason: (HTTP {httpException.StatusCode}) {httpException.Message}");
                // The invalid-input flag, together with the Push and FIDO2 settings, chooses the
                // generic OTP message and is also passed on in the exception.
                var invalidInput = HttpResponseCode.IsHttpErrorInvalidInput(httpException.StatusCode);
                var genericOtpErrorMessage = ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, invalidInput);

                throw new ErrorMessageException(genericOtpErrorMessage, radiusError, invalidInput);
            }
        }

        /// <summary>
        /// Same exchange as ValidateOtp but for a password; failure is reported through the return
        /// value and errorMessage instead of exceptions, and errorMessage stays null on success.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");
            errorMessage = null;
            if (!CoreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                var newClaimsToken = CoreApi.GetEnterPasswordClaimsToken(
                    _tokenProvider.ClaimsToken,
                    info
                );
                if (newClaimsToken != null)
                {
                    Log.Info("Successfully got a new claims token with Password for " +
                             info.RemedyProperties.ClaimSuffix + ".");
                    _tokenProvider.ClaimsToken = newClaimsToken;
                    return true;
                }

                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
            catch (HttpException httpException)
            {
                Log.Error($"Request to controller during Password authentication has been rejected. Reason: (HTTP {httpException.StatusCode}) {httpException.Message}");
                // Invalid-input status codes map to the invalid-password text; any other HTTP
                // error maps to the generic internal error.
                errorMessage = new ErrorMessage(
                    HttpResponseCode.IsHttpErrorInvalidInput(httpException.StatusCode)
                        ? DisplayMessages.InvalidPassword
                        : DisplayMessages.InternalError
                );
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during Password authentication has failed. Reason: {e.Message}");
                errorMessage = new ErrorMessage(e.Message);
            }

            return false;
        }

        /// <summary>
        /// Raises OnDnsSettingsChanged only when servers, search domains or local-DNS blocking
        /// differ from the stored settings as judged by DnsSettings.Equals, so repeated
        /// authentications with unchanged settings raise nothing.
        /// </summary>
        private void UpdateDnsSettings(AuthenticationResponse authenticationResponse)
        {
            var newSettings = new DnsSettings(
                authenticationResponse.DnsServers,
                authenticationResponse.DnsSearchDomains,
                authenticationResponse.BlockLocalDnsRequests
            );
            if (!DnsSettings.Equals(newSettings))
            {
                DnsSettings = newSettings;

                OnDnsSettingsChanged?.Invoke();
            }
        }

        // Checking if FIPS is enabled or disabled by controller
        private void UpdateFipsSettings(bool fipsEnabled)
        {
            Log.Debug($"{fipsEnabled}");
            // Fires only on a change of value; because CleanUp sets false silently, a later
            // response with FIPS disabled raises nothing.
            if (FipsEnabled != fipsEnabled)
            {
                FipsEnabled = fipsEnabled;
                OnFipsEnabledChanged?.Invoke(fipsEnabled);
            }
        }
    }
}
