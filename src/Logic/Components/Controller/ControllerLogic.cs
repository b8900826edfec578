using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Polled state machine that keeps the controller session fresh. Each Process call starts at
    /// most one job on a background task.
    /// </summary>
    public class ControllerLogic : IDisposable
    {
        /// <summary>
        /// A token is due when its time left is at most min(MaxMarginSeconds, MarginShare × its
        /// lifetime). For example, with 3600 s the margin is min(60, 900) = 60 s; with 100 s it is
        /// min(60, 25) = 25 s.
        /// </summary>
        private const double MarginShare = 0.25;
        private const double MaxMarginSeconds = 60;
        /// <summary>
        /// The VPN certificate is renewed once less than 20% of its validity remains. For a 30-day
        /// certificate that is the last 6 days.
        /// </summary>
        private const double CertificateMarginShare = 0.2;
        private const double CertificateCheckSeconds = 600;
        private const double NextCaCheckSeconds = 3600;

        public event LogoutDelegate OnLogout;

        private readonly ControllerApi _controllerApi;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISecureStorage _secureStorage;
        private readonly LoginData _loginData;
        /// <summary>
        /// Maps a token id to the seconds it had left when IsDue first saw it. Access is under a
        /// lock because jobs run on pool threads.
        /// </summary>
        private readonly Dictionary<string, double> _lifetimes = new Dictionary<string, double>();
        private readonly Timeout _retry = TimeoutSettings.CreateBackoffTimeout();
        private Task _job;
        /// <summary>
        /// Both flags are written from other threads (the token event and the provider callback)
        /// and read in NextJob.
        /// </summary>
        private volatile bool _claimsTokenChanged;
        private volatile bool _providerDone;
        private bool _waitingForProvider;
        private bool _disposed;
        private ErrorMessage _logoutMessage;
        private Time _nextCertificateCheck;
        private Time _nextCaCheck;

        public ControllerLogic(ControllerApi controllerApi, ITokenProvider tokenProvider,
            ICertificateProvider certificateProvider, ISecureStorage secureStorage, LoginData loginData)
        {
            _controllerApi = controllerApi;
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            _loginData = loginData;
            _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
        }

        public LogicStatus Status { get; private set; } = LogicStatus.Idle;

        public PasswordWarning PasswordWarning { get; private set; }

        public void ClearPasswordWarning()
        {
            PasswordWarning = null;
        }

        private void HandleClaimsTokenUpdated(ClaimsToken claimsToken)
        {
            // A null token clears the flag, so clearing a token never triggers an entitlement
            // update.
            _claimsTokenChanged = claimsToken != null;
        }

        public void Process(Time currentTime)
        {
            if (_disposed)
            {
                return;
            }

            // Only one job runs at a time. While it runs, Status stays Busy and no new job is
            // chosen.
            if (_job != null)
            {
                if (!_job.IsCompleted)
                {
                    Status = LogicStatus.Busy;
                    return;
                }

                _job = null;
            }

            Status = LogicStatus.Idle;
            // A refusal recorded by a job is acted on here, on the polling thread. Setting
            // _disposed before raising OnLogout stops any further work.
            if (_logoutMessage != null)
            {
                Log.Warn($"The controller refused the user: {_logoutMessage}. Signing out.");
                var message = _logoutMessage;
                _logoutMessage = null;
                _disposed = true;
                OnLogout?.Invoke(false, message);
                return;
            }

            // While the backoff is active, jobs are held back until it times out. A successful job
            // deactivates it.
            if (_retry.TimeoutBehavior == Timeout.Behavior.Normal && !_retry.HasTimedOut(currentTime))
            {
                return;
            }

            var job = NextJob(currentTime);
            if (job == null)
            {
                return;
            }

            Status = LogicStatus.Busy;
            // currentTime is captured so that a failure starts the backoff from the time the job
            // was scheduled.
            _job = Task.Run(() => Run(job, currentTime));
        }

        /// <summary>
        /// Picks at most one job per call, in priority order: provider finished, then expired or
        /// missing claims token, refresh, entitlements, VPN certificate, next CA. Any earlier step
        /// that applies hides the later ones.
        /// </summary>
        private Action NextJob(Time currentTime)
        {
            if (_providerDone)
            {
                _providerDone = false;
                _waitingForProvider = false;
                return RenewClaimsToken;
            }

            // While the identity provider renews interactively, nothing else is scheduled.
            if (_waitingForProvider)
            {
                return null;
            }

            var validity = _tokenProvider.ClaimsTokenValidity;
            var claimsToken = _tokenProvider.ClaimsToken;
            if (validity == TokenValidity.Expired || claimsToken == null)
            {
                return StartRenewal();
            }

            if (validity == TokenValidity.NeedsRefresh || IsDue(claimsToken.Info.TokenId, claimsToken.Info.Expires, MarginShare))
            {
                return RefreshClaimsToken;
            }

            var entitlements = _tokenProvider.AuthorizationData?.Tokens ?? new List<EntitlementToken>();
            if (_claimsTokenChanged || _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired ||
                entitlements.Any(token => IsDue(token.TokenId, token.Expires, MarginShare)))
            {
                _claimsTokenChanged = false;
                return UpdateEntitlementTokens;
            }

            // The next check time moves forward when the job is chosen, whether or not the job
            // succeeds.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert ||
                _nextCertificateCheck == null || currentTime >= _nextCertificateCheck)
            {
                _nextCertificateCheck = currentTime + new TimePassed(CertificateCheckSeconds);
                return UpdateVpnCertificate;
            }

            if (_nextCaCheck == null || currentTime >= _nextCaCheck)
            {
                _nextCaCheck = currentTime + new TimePassed(NextCaCheckSeconds);
                return KeepNextCaCertificate;
            }

            return null;
        }

        /// <summary>
        /// Without a login handler, the claims token is renewed directly. Otherwise the handler
        /// renews it, and NextJob returns RenewClaimsToken only after the callback sets
        /// _providerDone.
        /// </summary>
        private Action StartRenewal()
        {
            var handler = _loginData?.Handler;
            if (handler == null)
            {
                return RenewClaimsToken;
            }

            Log.Info("Claims token has expired. Renewing it through the identity provider.");
            var provider = _loginData.IdentityProvider;
            // The UI is skipped only for a credential provider that already holds credentials.
            var useUi = !(provider is CredentialProvider credentialProvider && credentialProvider.Credentials != null);
            _waitingForProvider = true;
            handler.RenewToken(0, () => _providerDone = true, useUi);
            return null;
        }

        /// <summary>
        /// Only the listed exception types start the retry backoff; any other exception escapes
        /// into the task.
        /// </summary>
        private void Run(Action job, Time currentTime)
        {
            try
            {
                job();
                _retry.TimeoutBehavior = Timeout.Behavior.Inactive;
            }
            catch (Exception e) when (e is IOException || e is HttpException || e is ErrorMessageException ||
                                      e is InvalidOperationException || e is CryptographicException)
            {
                Log.Warn($"Controller request failed, will retry. Reason: {e.Message}");
                _retry.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
            }
        }

        private void RefreshClaimsToken()
        {
            var claimsToken = _tokenProvider.ClaimsToken;
            if (claimsToken == null)
            {
                return;
            }

            Log.Info($"Refreshing claims token [{claimsToken.Info.TokenId}].");
            try
            {
                _tokenProvider.ClaimsToken = _controllerApi.CoreApi.RefreshClaimsToken(claimsToken);
            }
            catch (HttpException e) when (IsRefusal(e))
            {
                Log.Warn($"The controller refused to refresh the claims token: {ControllerMessage(e)}");
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
            }
        }

        private void RenewClaimsToken()
        {
            try
            {
                var response = _controllerApi.UpdateClaimsToken(_loginData.DeviceInfo, _loginData.IdentityProvider);
                // An existing warning is kept when the response has none; only
                // ClearPasswordWarning removes it.
                if (response.PasswordWarning != null)
                {
                    PasswordWarning = response.PasswordWarning;
                }
            }
            catch (HttpException e) when (IsRefusal(e))
            {
                var message = ControllerMessage(e);
                _loginData.Handler?.DisplayErrorMessage(new ErrorMessage(message));
                _logoutMessage = new ErrorMessage(message);
            }
            catch (OnBoardingOtpException e)
            {
                _logoutMessage = new ErrorMessage(e.OtpMessage);
            }
        }

        private void UpdateEntitlementTokens()
        {
            try
            {
                _controllerApi.UpdateEntitlementTokens();
            }
            catch (HttpException e) when (IsRefusal(e))
            {
                Log.Warn($"The controller refused the claims token for authorization: {ControllerMessage(e)}");
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
            }
        }

        private void UpdateVpnCertificate()
        {
            var url = _loginData?.ControllerUrl;
            var distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            if (url == null || string.IsNullOrEmpty(distinguishedName))
            {
                return;
            }

            var stored = _secureStorage.FetchClientCertificate(
                ControllerCertificate.CreateCertificateStorageName(url, distinguishedName));
            // Setting the force flag before the update also makes NextJob pick this job on every
            // pass while the flag stays set.
            if (stored != null && CertificateIsExpiring(stored))
            {
                Log.Info("VPN certificate is about to expire. Renewing it.");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            }

            _controllerApi.UpdateVpnCertificate(url);
        }

        /// <summary>
        /// NotAfter and NotBefore are local times, so their difference is the lifetime. Only the
        /// time remaining is compared in UTC. For example, for a 10-day certificate this returns
        /// true within the last 2 days.
        /// </summary>
        private static bool CertificateIsExpiring(SecureCertificate stored)
        {
            using (var certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(stored.Pkcs12), null))
            {
                var lifetime = (certificate.NotAfter - certificate.NotBefore).TotalSeconds;
                return (certificate.NotAfter.ToUniversalTime() - DateTime.UtcNow).TotalSeconds < lifetime * CertificateMarginShare;
            }
        }

        /// <summary>
        /// Stores the controller's next CA only when it is non-empty, differs from the current CA
        /// and differs from the one already stored.
        /// </summary>
        private void KeepNextCaCertificate()
        {
            var host = _loginData?.ControllerUrl?.Url.Host;
            var claimsToken = _tokenProvider.ClaimsToken;
            if (host == null || claimsToken == null)
            {
                return;
            }

            var next = _controllerApi.CoreApi.GetNextCaCertificate(claimsToken);
            if (string.IsNullOrEmpty(next) || next == _certificateProvider.CaCertificate ||
                next == _secureStorage.FetchNextCaCertificate(host))
            {
                return;
            }

            Log.Info($"Storing the next CA certificate of controller '{host}'.");
            _secureStorage.StoreNextCaCertificate(host, next);
        }

        /// <summary>
        /// The lifetime is the time left when the token was first seen, not its issued lifetime. A
        /// token without an id is due only once it has expired.
        /// </summary>
        private bool IsDue(string tokenId, DateTime expires, double share)
        {
            var left = (expires - DateTime.UtcNow).TotalSeconds;
            lock (_lifetimes)
            {
                if (tokenId == null)
                {
                    return left <= 0;
                }

                if (!_lifetimes.TryGetValue(tokenId, out var lifetime))
                {
                    _lifetimes[tokenId] = lifetime = left;
                }

                return left <= Math.Min(MaxMarginSeconds, lifetime * share);
            }
        }

        /// <summary>
        /// Only 401 and 403 count as refusals; other statuses go to the retry path.
        /// </summary>
        private static bool IsRefusal(HttpException e)
        {
            return e.StatusCode == 401 || e.StatusCode == 403;
        }

        /// <summary>
        /// Prefers the "message" field of a JSON object body. An empty field, a body that is not an
        /// object, or invalid JSON falls back to the exception message.
        /// </summary>
        private static string ControllerMessage(HttpException e)
        {
            try
            {
                var message = (string) (JToken.Parse(e.Body ?? "") as JObject)?["message"];
                return string.IsNullOrEmpty(message) ? e.Message : message;
            }
            catch (JsonException)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// A job already running is not awaited. The flag stops Process from starting or finishing
        /// another one.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
            _loginData?.Handler?.CleanTokenRenewal();
        }
    }
}
