using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Factory;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Remedy;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// One sign-in: the controller address and its CA, the identity provider, the provider's own
    /// steps, then the entitlement tokens and the VPN certificate. Each Process call runs at most
    /// one step on the logic thread. Screens are answered on the UI's thread; their answers are
    /// only queued and applied by the next Process call.
    /// </summary>
    public class LoginLogic : IDisposable
    {
        /// <summary>
        /// Protocol version handed to every fetcher made for a controller.
        /// </summary>
        private const int ApiVersion = 4;
        /// <summary>
        /// How long the controller may hold an enrolment call open for a push approval. A typed
        /// code or a security key passes 0.
        /// </summary>
        private const int PushWaitSeconds = 60;

        /// <summary>
        /// Wait steps and Done have no entry in _steps. Process does no work there until a queued
        /// answer moves the step on.
        /// </summary>
        private enum Step
        {
            ChooseController,
            WaitController,
            ConnectController,
            ChooseProvider,
            WaitProvider,
            FetchProvider,
            Authenticate,
            WaitToken,
            SignIn,
            WaitOtp,
            Onboard,
            Authorize,
            Done
        }

        private readonly LoginData _loginData;
        private readonly ControllerApi _controllerApi;
        private readonly IActionCenterProvider _actionCenter;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly ISettingsManager _settingsManager;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISecureStorage _secureStorage;
        /// <summary>
        /// UI callbacks fill this queue from other threads, and only Process drains it. Step state
        /// therefore changes on the logic thread alone.
        /// </summary>
        private readonly ConcurrentQueue<System.Action> _inputs = new ConcurrentQueue<System.Action>();
        /// <summary>
        /// Guards _disposed together with screen requests and Done. No screen or error appears
        /// after Dispose.
        /// </summary>
        private readonly object _screenLock = new object();
        private readonly Dictionary<Step, System.Action> _steps;
        private readonly ConfiguratorManager _configurator;
        /// <summary>
        /// Holds the screens already answered in service mode. It is cleared whenever the
        /// configurator's Version changes.
        /// </summary>
        private readonly HashSet<IAction> _answered = new HashSet<IAction>();
        private int _answeredVersion;

        private Step _step = Step.ChooseController;
        private bool _autoLogin;
        private bool _askProvider;
        private string _mimeUrl;
        private Uri _candidateUrl;
        private string _caFingerprint;
        private List<IdentityProvider> _providers = new List<IdentityProvider>();
        private string _providerName;
        private ErrorMessage _firstScreenMessage;
        private ControllerUrlAction _controllerUrlAction;
        private IdentityProviderAction _providerAction;
        private OnBoardingOtpAction _otpAction;
        private OtpMethod _otpMethod;
        private readonly ISecurityKey _securityKey;
        private ProviderHandler _handler;
        /// <summary>
        /// Set by Dispose on another thread and read by Process.
        /// </summary>
        private volatile bool _disposed;

        public LoginLogic(LoginData loginData, bool shouldAutoLogin, string encodedMimeUrl, ControllerApi controllerApi,
            IActionCenterProvider actionCenter, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ICertificateProvider certificateProvider, ISecureStorage secureStorage,
            ConfiguratorManager configurator = null, ISecurityKey securityKey = null)
        {
            _securityKey = securityKey;
            _configurator = configurator;
            _loginData = loginData;
            _autoLogin = shouldAutoLogin;
            // An empty link counts as no link.
            _mimeUrl = string.IsNullOrEmpty(encodedMimeUrl) ? null : encodedMimeUrl;
            _controllerApi = controllerApi;
            _actionCenter = actionCenter;
            _providerHandlerFactory = providerHandlerFactory;
            _settingsManager = settingsManager;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            // Only the steps that do work are listed here.
            _steps = new Dictionary<Step, System.Action>
            {
                [Step.ChooseController] = ChooseController, [Step.ConnectController] = ConnectController,
                [Step.ChooseProvider] = ChooseProvider, [Step.FetchProvider] = FetchProvider,
                [Step.Authenticate] = Authenticate, [Step.SignIn] = SignIn, [Step.Onboard] = Onboard,
                [Step.Authorize] = Authorize
            };
        }

        /// <summary>
        /// Returns true once the login has finished. A message (a logout reason, an idle warning) is
        /// shown on the first screen that comes up.
        /// </summary>
        public bool Process(ErrorMessage loginErrorMessage)
        {
            // The message is kept until a screen shows it. A later message replaces one not yet
            // shown.
            if (ErrorMessage.HasError(loginErrorMessage))
            {
                _firstScreenMessage = loginErrorMessage;
            }

            AnswerFromService();
            // Every queued answer is applied before the step runs. The drain stops as soon as
            // Dispose is seen.
            while (!_disposed && _inputs.TryDequeue(out var input))
            {
                input();
            }

            if (_disposed)
            {
                return false;
            }

            // In a wait step or Done, this call only applies inputs.
            if (_steps.TryGetValue(_step, out var step))
            {
                step();
            }

            // A Dispose during the step makes this false even if the step reached Done.
            return _step == Step.Done && !_disposed;
        }

        /// <summary>
        /// Starts over from the controller address of the link, whatever step is running.
        /// </summary>
        public void RestartFromControllerUrl(string encodedMimeUrl)
        {
            // The restart is queued so it runs on the logic thread. It does nothing once sign-in
            // is Done.
            _inputs.Enqueue(() =>
            {
                if (_step == Step.Done)
                {
                    return;
                }

                Log.Info("Sign-in restarts from a link.");
                RemoveScreens();
                _mimeUrl = encodedMimeUrl;
                _step = Step.ChooseController;
            });
        }

        /// <summary>
        /// A step running on the logic thread ends without showing anything more; the screens of
        /// an unfinished sign-in are removed.
        /// </summary>
        public void Dispose()
        {
            // Authorize sets Done under this lock. So either a finished sign-in keeps its screens,
            // or Done never follows this Dispose. Show and Refuse check _disposed under the same
            // lock.
            lock (_screenLock)
            {
                _disposed = true;
                if (_step != Step.Done)
                {
                    RemoveScreens();
                }
            }
        }

        private void ChooseController()
        {
            // A link wins over the saved address. It is consumed once, so a bad link is not read
            // again.
            if (_mimeUrl != null)
            {
                var link = _mimeUrl;
                _mimeUrl = null;
                if (!TryReadLink(link, out _candidateUrl, out _caFingerprint))
                {
                    Log.Warn("The link holds no valid controller address.");
                    // TryReadLink has left _candidateUrl null, so a new screen falls back to the
                    // saved address.
                    ShowControllerScreen(new ErrorMessage(I18NHelper.Localize("Login.InvalidLink")));
                    return;
                }

                _step = Step.ConnectController;
                return;
            }

            var saved = UrlFormatter.NormalizedControllerUrl(_settingsManager.ControllerUrl);
            // The saved address is used with no fingerprint, so the CA already stored for the host
            // is kept.
            if (_autoLogin && saved != null)
            {
                _candidateUrl = saved;
                _caFingerprint = null;
                _step = Step.ConnectController;
                return;
            }

            ShowControllerScreen(null);
        }

        private void ShowControllerScreen(ErrorMessage controllerError)
        {
            // Only one stage's screens are up at a time. The provider screen and the handler go
            // before the address screen shows.
            RemoveProviderScreen();
            CleanUpHandler();
            // The screen is built once and reused. A redisplay changes only its error and busy
            // state.
            if (_controllerUrlAction == null)
            {
                var saved = UrlFormatter.NormalizedControllerUrl(_settingsManager.ControllerUrl);
                var shownUrl = _candidateUrl ?? saved;
                _controllerUrlAction = new ControllerUrlAction
                {
                    ControllerUrl = shownUrl,
                    ControllerUrlDisplayString = UrlFormatter.UserifyControllerUrl(shownUrl),
                    HasSavedUrl = saved != null,
                    CaFingerprint = _caFingerprint
                };
                // The UI thread only queues the answer. OnControllerUrlEntered runs in a later
                // Process call.
                _controllerUrlAction.OnUserInput += () => _inputs.Enqueue(OnControllerUrlEntered);
            }

            _controllerUrlAction.ControllerErrorMessage = controllerError;
            _controllerUrlAction.Authenticating = false;
            _step = Step.WaitController;
            Show(_controllerUrlAction);
        }

        private void OnControllerUrlEntered()
        {
            var action = _controllerUrlAction;
            // Answers that arrive after the step has moved on are dropped.
            if (_step != Step.WaitController || action == null)
            {
                return;
            }

            if (action.ClearControllerUrl)
            {
                Log.Info("Forgetting the saved controller address.");
                _settingsManager.ControllerUrl = null;
                _candidateUrl = null;
                _caFingerprint = null;
                // Removing the screen first makes ShowControllerScreen build a new one, now
                // without the saved address.
                RemoveControllerScreen();
                ShowControllerScreen(null);
                return;
            }

            if (action.ControllerUrl == null)
            {
                ShowControllerScreen(new ErrorMessage(I18NHelper.Localize("Login.InvalidControllerUrl")));
                return;
            }

            _candidateUrl = action.ControllerUrl;
            _caFingerprint = action.CaFingerprint;
            // Stays busy until ShowControllerScreen resets it on a failure.
            action.Authenticating = true;
            _step = Step.ConnectController;
        }

        /// <summary>
        /// The CA is trusted first, then the fetcher is pinned to it and the providers are read.
        /// A refused server certificate tries the next CA stored for the host, once per stored one.
        /// </summary>
        private void ConnectController()
        {
            var controllerUrl = new ControllerUrl(_candidateUrl);
            try
            {
                // The provider is pointed at this controller before its stored CA is read.
                _certificateProvider.UseController(controllerUrl);
                if (!TrustCaCertificate(controllerUrl))
                {
                    ShowControllerScreen(new ErrorMessage(I18NHelper.Localize("Login.CaFingerprintMismatch")));
                    return;
                }

                // The fetcher is rebuilt only after the CA is trusted, so it uses the CA just
                // chosen.
                _controllerApi.ReinitializeFetcher(controllerUrl, ApiVersion);
                _providers = _controllerApi.RetrieveProviderNames(controllerUrl) ?? new List<IdentityProvider>();
            }
            catch (IOException e) when (IsCertificateRefusal(e) && _controllerApi.MigrateNextCaCertificate(controllerUrl))
            {
                // A TLS refusal arrives as an AuthenticationException somewhere inside the
                // IOException. The step stays at ConnectController, so the next Process call
                // retries with the migrated CA. When no further CA exists, the filter fails and
                // the general handler below reports the error.
                Log.Info("Retrying the controller with its next CA certificate.");
                return;
            }
            catch (Exception e)
            {
                Log.Error($"Connecting to controller '{controllerUrl}' has failed: {e.Message}");
                ShowControllerScreen(new ErrorMessage(DisplayMessages.ControllerConnectionError));
                return;
            }

            Log.Info($"Controller '{controllerUrl}' offers {_providers.Count} identity provider(s).");
            // The address is saved only after its providers were read.
            _settingsManager.ControllerUrl = _candidateUrl.ToString();
            _loginData.ControllerUrl = controllerUrl;
            // Only the concrete ActionCenter displays the address.
            if (_actionCenter is ActionCenter shown)
            {
                shown.ControllerUrl = _candidateUrl;
            }

            RemoveControllerScreen();
            _step = Step.ChooseProvider;
        }

        /// <summary>
        /// The CA stored for the host is kept unless the link's fingerprint names another one; a
        /// CA fetched without pinning is stored only when no fingerprint is given or it matches.
        /// </summary>
        private bool TrustCaCertificate(ControllerUrl controllerUrl)
        {
            var stored = _certificateProvider.CaCertificate;
            // With a fingerprint, a stored CA that does not match is replaced by a fetched one
            // that must match.
            if (stored != null && (_caFingerprint == null || FingerprintMatches(stored, _caFingerprint)))
            {
                return true;
            }

            // This fetch is not pinned. Only the fingerprint check below ties it to the link.
            var fetched = _controllerApi.CoreApi.GetCaCertificate(controllerUrl);
            if (_caFingerprint != null && !FingerprintMatches(fetched, _caFingerprint))
            {
                Log.Warn($"The CA certificate of controller '{controllerUrl}' does not match the fingerprint '{_caFingerprint}'.");
                return false;
            }

            // With no fingerprint, the CA of a host seen for the first time is stored as fetched.
            _certificateProvider.CaCertificate = fetched;
            return true;
        }

        private void ChooseProvider()
        {
            var saved = SelectedProviderSettings.GetSelectedProvider(_settingsManager);
            // The saved choice counts only if this controller still offers it.
            var savedOffered = saved == null ? null : _providers.Find(p => p.Name == saved.Name);
            // A sole provider is taken even without auto sign-in. _askProvider, set when the user
            // goes back, forces the screen instead.
            if (!_askProvider && _providers.Count == 1)
            {
                _providerName = _providers[0].Name;
                _step = Step.FetchProvider;
            }
            else if (!_askProvider && _autoLogin && savedOffered != null)
            {
                _providerName = savedOffered.Name;
                _step = Step.FetchProvider;
            }
            else
            {
                ShowProviderScreen(null);
            }
        }

        private void ShowProviderScreen(string validationError)
        {
            RemoveControllerScreen();
            CleanUpHandler();
            if (_providerAction == null)
            {
                var saved = SelectedProviderSettings.GetSelectedProvider(_settingsManager);
                // Preselects the saved provider, else the provider marked Default. Neither being
                // offered leaves the selection null.
                _providerAction = new IdentityProviderAction
                {
                    Providers = _providers,
                    SelectListProvider = _providers.Find(p => p.Name == saved?.Name) ?? _providers.Find(p => p.Default),
                    ControllerUrl = _candidateUrl
                };
                _providerAction.OnUserInput += () => _inputs.Enqueue(OnProviderChosen);
            }

            _providerAction.ValidationError = validationError;
            _step = Step.WaitProvider;
            Show(_providerAction);
        }

        private void OnProviderChosen()
        {
            var action = _providerAction;
            if (_step != Step.WaitProvider || action == null)
            {
                return;
            }

            if (action.GotoControllerUrl)
            {
                // Going back turns auto sign-in off, so later steps ask instead of reusing saved
                // values.
                _autoLogin = false;
                ShowControllerScreen(null);
                return;
            }

            // Checked against the list read from the controller, which the screen's choice may not
            // match.
            if (_providers.Find(p => p.Name == action.SelectedProviderName) == null)
            {
                ShowProviderScreen(I18NHelper.Localize("Login.UnknownProvider"));
                return;
            }

            _providerName = action.SelectedProviderName;
            _step = Step.FetchProvider;
        }

        private void FetchProvider()
        {
            IdentityProvider provider;
            try
            {
                provider = _controllerApi.FetchIdentityProviderByName(_providerName);
            }
            catch (Exception e)
            {
                // Any failure here sends the user back to the address screen as a connection
                // error.
                Log.Error($"Fetching identity provider '{_providerName}' has failed: {e.Message}");
                ShowControllerScreen(new ErrorMessage(DisplayMessages.ControllerConnectionError));
                return;
            }

            if (provider == null)
            {
                ShowProviderScreen(I18NHelper.Localize("Login.UnknownProvider"));
                return;
            }

            // Must run before SetSelectedProvider overwrites the saved selection, which is where
            // remember-me is read from.
            LoadRememberedCredentials(provider);
            SelectedProviderSettings.SetSelectedProvider(_settingsManager, provider);
            _loginData.IdentityProvider = provider;
            if (_actionCenter is ActionCenter shown)
            {
                shown.IdentityProviderName = provider.Name;
            }

            RemoveProviderScreen();
            _step = Step.Authenticate;
        }

        /// <summary>
        /// Remember-me is taken from the saved selection of the same provider; only then are the
        /// stored credentials loaded.
        /// </summary>
        private void LoadRememberedCredentials(IdentityProvider provider)
        {
            if (!(provider is CredentialProvider credentialProvider))
            {
                return;
            }

            var saved = SelectedProviderSettings.GetSelectedProvider(_settingsManager) as CredentialProvider;
            // Remember-me never carries over from a different provider.
            credentialProvider.RememberMe = saved != null && saved.Name == provider.Name && saved.RememberMe;
            credentialProvider.Credentials = credentialProvider.RememberMe ? _secureStorage.FetchCredentials() : null;
        }

        /// <summary>
        /// With auto sign-in and remembered credentials the handler signs in without a screen.
        /// </summary>
        private void Authenticate()
        {
            var provider = _loginData.IdentityProvider;
            _handler = _providerHandlerFactory.CreateProviderHandler(_actionCenter, provider);
            _loginData.Handler = _handler;
            // A silent sign-in needs auto sign-in, remember-me and stored credentials, all at
            // once.
            var silent = _autoLogin && provider is CredentialProvider remembered && remembered.RememberMe &&
                         remembered.Credentials != null;
            _step = Step.WaitToken;
            _handler.RenewToken(0, () => _inputs.Enqueue(OnTokenReady), !silent);
            // A silent sign-in shows no screen, so the message is kept for a later one.
            if (!silent && _firstScreenMessage != null)
            {
                _handler.DisplayErrorMessage(_firstScreenMessage);
                _firstScreenMessage = null;
            }
        }

        private void OnTokenReady()
        {
            // Ignored once a restart or a way back has moved the step on.
            if (_step != Step.WaitToken)
            {
                return;
            }

            if (_handler.GotoControllerUrl || _handler.GotoProvider)
            {
                GoBack(_handler.GotoControllerUrl);
                return;
            }

            _step = Step.SignIn;
        }

        private void GoBack(bool toControllerUrl)
        {
            _autoLogin = false;
            if (toControllerUrl)
            {
                ShowControllerScreen(null);
            }
            else
            {
                // Only ever set here, never cleared. A sole provider or a saved choice no longer
                // skips the screen for the rest of this sign-in.
                _askProvider = true;
                ShowProviderScreen(null);
            }
        }

        private void SignIn()
        {
            var provider = _loginData.IdentityProvider;
            try
            {
                // OnBoardingOtpException must be caught before the general case, because it starts
                // enrolment instead of a refusal.
                var response = _controllerApi.UpdateClaimsToken(_loginData.DeviceInfo, provider);
                if (response?.PasswordWarning != null)
                {
                    _loginData.Consumables.Add(new PasswordWarningConsumable(response.PasswordWarning.Message,
                        response.PasswordWarning.Expires));
                }
            }
            catch (OnBoardingOtpException e)
            {
                StartOnBoarding(e);
                return;
            }
            catch (Exception e)
            {
                Refuse(e);
                return;
            }

            // Credentials are kept only after the controller has accepted them.
            KeepCredentials(provider);
            _step = Step.Authorize;
        }

        /// <summary>
        /// The controller wants an OTP authenticator enrolled on this device first.
        /// </summary>
        private void StartOnBoarding(OnBoardingOtpException e)
        {
            OtpSeed seed;
            try
            {
                seed = (OtpSeed) _controllerApi.InitializeOnBoardingOtpSeed(_loginData.ControllerUrl, _loginData.DeviceInfo,
                    _loginData.IdentityProvider);
            }
            catch (ErrorMessageException error)
            {
                Refuse(error);
                return;
            }

            _otpMethod = OtpMethod.FromSeed(seed);
            _otpAction = new OnBoardingOtpAction
            {
                Message = e.OtpMessage, Secret = seed?.Secret, Barcode = seed?.Barcode, OtpAuthUrl = seed?.OtpAuthUrl,
                Push = _otpMethod.Kind == OtpMethod.OtpKind.Push, FIDO2 = _otpMethod.Kind == OtpMethod.OtpKind.Fido2,
                IdentityProviderName = _loginData.IdentityProvider.Name, ControllerUrl = _candidateUrl
            };
            _otpAction.OnUserInput += () => _inputs.Enqueue(OnOtpEntered);
            // A push or a security key is asked at once, without a typed code.
            _otpAction.WaitingPush = _otpAction.Push;
            // A typed code waits in WaitOtp for OnOtpEntered.
            _step = _otpAction.Push || _otpAction.FIDO2 ? Step.Onboard : Step.WaitOtp;
            Show(_otpAction);
        }

        private void OnOtpEntered()
        {
            if (_step != Step.WaitOtp || _otpAction == null)
            {
                return;
            }

            if (_otpAction.GotoControllerUrl || _otpAction.GotoProvider)
            {
                GoBack(_otpAction.GotoControllerUrl);
            }
            else
            {
                // After a refused push, this turns waiting back on for the retry.
                _otpAction.WaitingPush = _otpAction.Push;
                Show(_otpAction);
                _step = Step.Onboard;
            }
        }

        /// <summary>
        /// A refused code shows the reason on the enrolment screen, for another try.
        /// </summary>
        private void Onboard()
        {
            var provider = _loginData.IdentityProvider;
            try
            {
                // A security key produces its own assertion in place of a typed code.
                var otp = _otpAction.FIDO2 ? FIDO2OtpTask.Assertion(_securityKey, _otpMethod) : _otpAction.Otp;
                var response = _controllerApi.CoreApi.OnBoardWithOtp(provider, _loginData.DeviceInfo, otp, _otpMethod.State,
                    _otpAction.Push ? PushWaitSeconds : 0);
                _controllerApi.HandlePostAuthentication(response, ControllerOnBoarding.DistinguishedOnBoardingCookieKey(
                    _certificateProvider.CaCertificate, provider, _loginData.DeviceInfo, true));
            }
            catch (Exception e)
            {
                Log.Warn($"OTP enrolment was refused: {e.Message}");
                _otpAction.PinErrorMessage = new ErrorMessage(RefusalMessage(e));
                // Waiting is cleared so the screen offers another try rather than a pending push.
                _otpAction.WaitingPush = false;
                _step = Step.WaitOtp;
                Show(_otpAction);
                return;
            }

            provider.DiscardToken();
            Remove(ref _otpAction);
            KeepCredentials(provider);
            _step = Step.Authorize;
        }

        /// <summary>
        /// Credentials are stored only when the user asked to be remembered; otherwise stored ones
        /// are removed. The selection is saved again with the remember-me choice.
        /// </summary>
        private void KeepCredentials(IdentityProvider provider)
        {
            if (!(provider is CredentialProvider credentialProvider))
            {
                return;
            }

            if (credentialProvider.RememberMe && credentialProvider.Credentials != null)
            {
                _secureStorage.StoreCredentials(credentialProvider.Credentials);
            }
            else
            {
                _secureStorage.RemoveCredentials();
            }

            SelectedProviderSettings.SetSelectedProvider(_settingsManager, provider);
        }

        private void Authorize()
        {
            try
            {
                var motd = _controllerApi.UpdateEntitlementTokens()?.MessageOfTheDay;
                if (!string.IsNullOrEmpty(motd))
                {
                    _loginData.Consumables.Add(new MotdConsumable(motd));
                }
                // A false result is refused with its own message.
                if (!_controllerApi.UpdateVpnCertificate(_loginData.ControllerUrl))
                {
                    Refuse(new ErrorMessageException(I18NHelper.Localize("Login.VpnCertificateFailed")));
                    return;
                }
            }
            catch (Exception e)
            {
                Refuse(e);
                return;
            }

            Log.Info("Sign-in has finished.");
            // Done is set under the screen lock. Dispose either sees Done and keeps the screens,
            // or has run before this.
            lock (_screenLock)
            {
                _handler.CleanUp();
                _step = Step.Done;
            }
        }

        /// <summary>
        /// The provider's screen shows why and waits for the next attempt.
        /// </summary>
        private void Refuse(Exception e)
        {
            var message = RefusalMessage(e);
            Log.Warn($"Sign-in was refused: {message} ({e.GetType().Name}: {e.Message})");
            // Back to WaitToken, so the handler's next OnTokenReady leads to another SignIn.
            _step = Step.WaitToken;
            lock (_screenLock)
            {
                // No error is displayed once disposed.
                if (!_disposed)
                {
                    _handler.DisplayErrorMessage(new ErrorMessage(message));
                }
            }
        }

        private static string RefusalMessage(Exception e)
        {
            switch (e)
            {
                case HttpException http:
                    // The controller's own message wins. Otherwise an invalid-input status or 401
                    // reads as a wrong password, and any other status as an internal error.
                    return ControllerMessage(http.Body) ?? (HttpResponseCode.IsHttpErrorInvalidInput(http.StatusCode) ||
                                                            http.StatusCode == 401
                        ? DisplayMessages.InvalidPassword
                        : DisplayMessages.InternalError);
                case OnBoardingOtpException otp:
                    return string.IsNullOrEmpty(otp.OtpMessage) ? DisplayMessages.InternalError : otp.OtpMessage;
                case ErrorMessageException error:
                    return error.Message;
                case IOException _:
                    return DisplayMessages.ControllerConnectionError;
                default:
                    return DisplayMessages.InternalError;
            }
        }

        private static string ControllerMessage(string body)
        {
            try
            {
                // A body that is not an object, or whose message is missing, not a string or
                // empty, yields null.
                var message = (JToken.Parse(body ?? "") as JObject)?["message"];
                return message?.Type == JTokenType.String && !string.IsNullOrEmpty((string) message) ? (string) message : null;
            }
            catch (JsonException)
            {
                // A parse error, including one from an empty body, counts as no message.
                return null;
            }
        }

        private static bool IsCertificateRefusal(Exception e)
        {
            // Walks the whole inner-exception chain, because the TLS error may be wrapped more
            // than once.
            for (var inner = e; inner != null; inner = inner.InnerException)
            {
                if (inner is AuthenticationException)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// SHA-256 hex of the certificate's DER; case and colons of the fingerprint do not matter.
        /// </summary>
        private static bool FingerprintMatches(string caCertificatePem, string fingerprint)
        {
            try
            {
                using (var certificate = X509Certificate2.CreateFromPem(caCertificatePem))
                {
                    // Gives uppercase hex with no separators. With the colons stripped, "ab:CD:01"
                    // matches "ABCD01" because case is ignored.
                    var actual = Convert.ToHexString(SHA256.HashData(certificate.RawData));
                    var expected = fingerprint.Replace(":", "").Replace(" ", "").Trim();
                    return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception e) when (e is CryptographicException || e is ArgumentException)
            {
                // An unreadable PEM counts as a mismatch.
                return false;
            }
        }

        /// <summary>
        /// Reads controllerUrl and caFingerprint from the percent-encoded query of the link. A link
        /// that is itself percent-encoded as a whole is decoded first.
        /// </summary>
        private static bool TryReadLink(string link, out Uri controllerUrl, out string caFingerprint)
        {
            controllerUrl = null;
            caFingerprint = null;
            if (string.IsNullOrWhiteSpace(link))
            {
                return false;
            }

            var text = link.Trim();
            // Having no '?' or '&' means the whole link is encoded. For example,
            // "app%3FcontrollerUrl%3Dhost" decodes to "app?controllerUrl=host".
            if (!text.Contains("?") && !text.Contains("&"))
            {
                text = Uri.UnescapeDataString(text);
            }

            var start = text.IndexOf('?');
            // Without a '?', the whole text is read as the query.
            var query = start < 0 ? text : text.Substring(start + 1);
            var end = query.IndexOf('#');
            query = end < 0 ? query : query.Substring(0, end);
            foreach (var pair in query.Split('&'))
            {
                var equals = pair.IndexOf('=');
                // Pairs without '=' or with an empty name are skipped.
                if (equals <= 0)
                {
                    continue;
                }

                // '+' becomes a space before percent-decoding, so an encoded "%2B" still ends up
                // as '+'.
                var name = Uri.UnescapeDataString(pair.Substring(0, equals).Replace('+', ' '));
                var value = Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' ')).Trim();
                // Names are matched case-insensitively. When a name repeats, the last one wins.
                if (name.Equals("controllerUrl", StringComparison.OrdinalIgnoreCase))
                {
                    controllerUrl = UrlFormatter.NormalizedControllerUrl(value);
                }
                else if (name.Equals("caFingerprint", StringComparison.OrdinalIgnoreCase))
                {
                    // An empty fingerprint counts as none.
                    caFingerprint = value.Length == 0 ? null : value;
                }
            }

            // A fingerprint without a usable address still fails the link.
            return controllerUrl != null;
        }

        /// <summary>
        /// The message handed to Process goes on the first screen shown; later screens show only
        /// their own errors.
        /// </summary>
        private void Show(IAction action)
        {
            lock (_screenLock)
            {
                if (_disposed)
                {
                    return;
                }

                // Every screen takes the pending message, or has its old one cleared with null.
                action.ErrorMessage = _firstScreenMessage;
                _firstScreenMessage = null;
                _actionCenter.RequestNewInput(action);
            }
        }

        /// <summary>
        /// Service mode: each login screen is answered once from the client's last login values.
        /// </summary>
        private void AnswerFromService()
        {
            // Needs configurator values and the concrete ActionCenter, whose pending screens are
            // read here.
            if (_configurator?.HasValues != true || !(_actionCenter is ActionCenter center))
            {
                return;
            }

            // A new configurator version lets every screen be answered again with the new values.
            if (_answeredVersion != _configurator.Version)
            {
                _answeredVersion = _configurator.Version;
                _answered.Clear();
            }

            foreach (var screen in center.GetPendingConsumerActions().OfType<ILoginAction>())
            {
                // Each screen is answered at most once per version, so a screen that refuses is
                // not retried in a loop.
                if (!_answered.Add(screen))
                {
                    continue;
                }

                try
                {
                    screen.PlapResponse(_configurator);
                }
                catch (Exception e)
                {
                    Log.Warn($"A login screen refuses service mode: {e.Message}");
                    // The refusal goes on the screen, which is requested again for the user.
                    screen.ErrorMessage = new ErrorMessage(e.Message);
                    _actionCenter.RequestNewInput(screen);
                }
            }
        }

        private void RemoveScreens()
        {
            RemoveControllerScreen();
            RemoveProviderScreen();
            CleanUpHandler();
        }

        private void RemoveControllerScreen()
        {
            Remove(ref _controllerUrlAction);
        }

        private void RemoveProviderScreen()
        {
            Remove(ref _providerAction);
        }

        private void Remove<T>(ref T action) where T : class, IAction
        {
            if (action != null)
            {
                _actionCenter.RemoveRequest(action);
                // The field is nulled so the next Show builds the screen anew.
                action = null;
            }
        }

        private void CleanUpHandler()
        {
            Remove(ref _otpAction);
            _handler?.CleanUp();
            _handler = null;
            // LoginData is cleared too, so it does not keep a handler cleaned up here.
            _loginData.Handler = null;
        }
    }
}
