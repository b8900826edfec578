/*
 * Runs the client's session as a small state machine (idle, logging in, logged in, disconnecting)
 * and drives it from a blocking polling loop. Each tick first applies any state queued by event
 * handlers, then lets the current state do its work, then pushes the connection status to the UI
 * if a logged-in tick changed it. Token and action-center events arrive through handlers hooked up
 * in the constructor; most of them only set fields or queue a state for the next tick. A
 * transition discards the old state's sub-logics before building the new state's, so which
 * sub-logic fields are non-null depends on the current state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Remedy;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.TunDriver;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserApproval;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Event;
using Shared.Utility.Version;

namespace Shared.Client.Logic
{
    public class BusinessLogic
    {
        /// <summary>
        /// Summary of the services returned by the sites logic: None when zero are connected
        /// (including an empty list), All when every one is, Partially otherwise.
        /// </summary>
        public enum ConnectedSitesStatus
        {
            None,
            Partially,
            All
        }

        /// <summary>
        /// Created when LoggedInState is prepared and disposed and nulled when it is discarded, so
        /// it exists only while logged in.
        /// </summary>
        private ControllerLogic _controllerLogic;
        private readonly RemedyLogicFactory _remedyLogicFactory;
        private readonly ControllerLogicFactory _controllerLogicFactory;
        private readonly SitesLogicFactory _sitesLogicFactory;
        private readonly SiteStatusProviderFactory _siteStatusProviderFactory;
        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly TunDriverLogicFactory _tunDriverLogicFactory;
        private readonly ClientIdleLogicFactory _clientIdleLogicFactory;
        private readonly UserApprovalLogic _userApprovalLogic;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly IActionCenterProvider _actionCenterProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly IPlatformTools _platformTools;

        /// <summary>
        /// Lifecycle objects built in PrepareState and released in DiscardState; the tun driver,
        /// site status provider and sites logic outlive LoggedInState and are disposed only when
        /// DisconnectingState is discarded.
        /// </summary>
        private LoginLogic _loginLogic;
        private TunDriverLogic _tunDriverLogic;
        private ActionLifeCycleLogic _actionLifeCycleLogic;
        private SitesLogic _sitesLogic;
        private SiteStatusProvider _siteStatusProvider;
        private IClientIdleLogic _clientIdleLogic;
        /// <summary>
        /// Sleep in milliseconds between ticks of the Start loop, read once from the timeout
        /// settings.
        /// </summary>
        private readonly int _processLoopWait;
        private bool _disposing;
        private bool _removeCredentialsOnLogout;
        /// <summary>
        /// Passed to each new LoginLogic; Logout clears it and nothing in this class sets it back,
        /// so only the first login in a process can log in automatically.
        /// </summary>
        private bool _shouldAutoLogin = true;
        /// <summary>
        /// Set by LoggedInState through RefreshConnectionStatus and consumed at the end of the same
        /// Process tick.
        /// </summary>
        private bool _updateConnectionStatus;
        private List<VpnService> _currentServices = new List<VpnService>();
        private bool _keepRunning = true;
        private IInternalState _internalState;
        /// <summary>
        /// Single pending transition written by event handlers and applied at the start of the next
        /// tick; a newer request overwrites an older one still pending.
        /// </summary>
        private IInternalState _queuedState;
        /// <summary>
        /// Error from a logout or TUN failure, handed once to the login logic on the next
        /// logging-in tick and then cleared.
        /// </summary>
        private ErrorMessage _loginErrorMessage;
        private LoginData _loginData;
        /// <summary>
        /// Controller URL received while no login is running; the next LoggingInState takes it and
        /// clears it.
        /// </summary>
        private string _mimeUrl;

        /// <summary>
        /// Busy if any of the tun driver, controller or sites logic is not Idle; it reads all
        /// three, which exist only while LoggedInState is current.
        /// </summary>
        public LogicStatus Status
        {
            get
            {
                return new[] {_tunDriverLogic.Status, _controllerLogic.Status, _sitesLogic.Status}
                    .Aggregate(LogicStatus.Idle,
                        (acc, status) => new[] {acc, status}.All(s => s == LogicStatus.Idle)
                            ? LogicStatus.Idle
                            : LogicStatus.Busy);
            }
        }
        
        public BusinessLogic(LoginLogicFactory loginLogicFactory, TunDriverLogicFactory tunDriverLogicFactory,
            RemedyLogicFactory remedyLogicFactory, ControllerLogicFactory controllerLogicFactory,
            SitesLogicFactory sitesLogicFactory, SiteStatusProviderFactory siteStatusProviderFactory, ClientIdleLogicFactory clientIdleLogicFactory, AppConfiguration appConfig, 
            UserApprovalLogic userApprovalLogic, IVersionUpdateLogic versionUpdateLogic, ITokenProvider tokenProvider,
            IActionCenterProvider actionCenterProvider, ICertificateProvider certificateProvider,
            ISystemInformationProvider systemInformationProvider,
            bool waitForReady = true) : this(loginLogicFactory, tunDriverLogicFactory, remedyLogicFactory,
            controllerLogicFactory, sitesLogicFactory, siteStatusProviderFactory, clientIdleLogicFactory,
            appConfig.SettingsManager, appConfig.SecureStorage, appConfig.PlatformTools,
            userApprovalLogic, versionUpdateLogic, tokenProvider, actionCenterProvider, certificateProvider,
            systemInformationProvider,
            waitForReady)
        {
        }

        /// <summary>
        /// Stores dependencies, hooks token and action-center events, and enters the start state.
        /// With waitForReady the machine stays idle until the UI reports ready; otherwise it goes
        /// straight to logging in.
        /// </summary>
        public BusinessLogic(LoginLogicFactory loginLogicFactory, TunDriverLogicFactory tunDriverLogicFactory,
            RemedyLogicFactory remedyLogicFactory, ControllerLogicFactory controllerLogicFactory,
            SitesLogicFactory sitesLogicFactory, SiteStatusProviderFactory siteStatusProviderFactory, ClientIdleLogicFactory clientIdleLogicFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, IPlatformTools platformTools,
            UserApprovalLogic userApprovalLogic, IVersionUpdateLogic versionUpdateLogic, ITokenProvider tokenProvider,
            IActionCenterProvider actionCenterProvider, ICertificateProvider certificateProvider,
            ISystemInformationProvider systemInformationProvider,
            bool waitForReady = true)
        {
            _loginLogicFactory = loginLogicFactory;
            _tunDriverLogicFactory = tunDriverLogicFactory;
            _remedyLogicFactory = remedyLogicFactory;
            _controllerLogicFactory = controllerLogicFactory;
            _sitesLogicFactory = sitesLogicFactory;
            _siteStatusProviderFactory = siteStatusProviderFactory;
            _clientIdleLogicFactory = clientIdleLogicFactory;
            _userApprovalLogic = userApprovalLogic;
            _versionUpdateLogic = versionUpdateLogic;
            _tokenProvider = tokenProvider;
            _actionCenterProvider = actionCenterProvider;
            _certificateProvider = certificateProvider;
            _systemInformationProvider = systemInformationProvider;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _platformTools = platformTools;

            // The initial state must exist before UpdateInternalState, which asks it whether the
            // requested transition is valid.
            _internalState = new IdleState(this);
            _loginData = new LoginData(_systemInformationProvider.DeviceInfo);

            _processLoopWait = _settingsManager.TimeoutSettings.LogicTimeout;

            //Setup providers
            tokenProvider.OnClaimsTokenUpdated += TokenProviderOnClaimsTokenUpdated;
            tokenProvider.OnEntitlementTokensUpdated += TokenProviderOnEntitlementTokenUpdated;

            //Setup actioncenter events
            actionCenterProvider.OnShutdown += HandleOnShutdown;
            actionCenterProvider.OnLogout += HandleOnLogout;
            actionCenterProvider.OnReady += HandleOnReady;
            actionCenterProvider.OnWipeData += HandleOnWipeData;
            actionCenterProvider.OnSettingsUpdated += HandleOnSettingsUpdate;
            actionCenterProvider.OnEncodedMimeUrlInvoked += HandleOnEncodedMimeUrlInvoked;
            actionCenterProvider.OnLocaleInvoked += HandleOnLocaleInvoked;
            actionCenterProvider.OnReinitializeConnections += HandleOnReinitializeConnections;
            actionCenterProvider.OnConfirmVersionUpdateInvoked += HandleOnConfirmVersionUpdateInvoked;
            actionCenterProvider.OnCleanUpState += ActionCenterProviderOnCleanUpState;
            actionCenterProvider.AppSettings = new AppSettings {AutoStart = settingsManager.AutoStart};

            // IdleState rejects a transition to another IdleState, so with waitForReady nothing is
            // prepared and no status is sent here.
            IInternalState updateToState = waitForReady ? new IdleState(this) : new LoggingInState(this);
            UpdateInternalState(updateToState);
        }

        private void TokenProviderOnClaimsTokenUpdated(ClaimsToken claimsToken)
        {
            if (claimsToken != null)
            {
                UpdateDisplayName(claimsToken.Info.FirstName, claimsToken.Info.LastName, claimsToken.Info.Username);
            }
        }
        
        /// <summary>
        /// Builds "first last" from the parts present, for example ("Ann", "Lee", "alee") gives
        /// "Ann Lee", ("Ann", "", "alee") gives "Ann " with its trailing space, and ("", "",
        /// "alee") falls back to "alee".
        /// </summary>
        private void UpdateDisplayName(string firstName, string lastName, string username)
        {
            string displayName = "";
            var hasFirstName = !string.IsNullOrEmpty(firstName);
            var hasLastName = !string.IsNullOrEmpty(lastName);
            if (hasFirstName) displayName += firstName + " ";
            if (hasLastName) displayName += lastName;
            if (displayName == string.Empty) displayName = username;
            _actionCenterProvider.DisplayName = displayName;
        }

        private void HandleTokenConsumables(AuthorizationData authorizationData)
        {
            // The remedy and controller logics used below exist only while logged in, so tokens
            // arriving in other states produce no consumables.
            if (_internalState is LoggedInState == false)
            {
                return;
            }

            var consumables = new List<IConsumable>();
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
                consumables.Add(new MotdConsumable(authorizationData.MessageOfTheDay));
            // The warning is cleared once queued, so each password warning is passed to the remedy
            // logic only once.
            if (_controllerLogic.PasswordWarning != null)
            {
                consumables.Add(new PasswordWarningConsumable(_controllerLogic.PasswordWarning.Message,
                    _controllerLogic.PasswordWarning.Expires));
                _controllerLogic.ClearPasswordWarning();
            }

            _actionLifeCycleLogic.Consume(consumables);
        }

        private void TokenProviderOnEntitlementTokenUpdated(AuthorizationData authorizationData)
        {
            if (authorizationData == null)
            {
                return;
            }

            HandleTokenConsumables(authorizationData);

            // The ringfence flag is true only when the token carries at least one rule.
            _actionCenterProvider.DeviceRingfence = authorizationData.RingfenceRules.Count > 0;
            _actionCenterProvider.RingfenceRules = authorizationData.RingfenceRules;
            _actionCenterProvider.Entitlements = authorizationData.UiInfos;
            // Re-attaches the gateways of the last known services to the entitlements just
            // replaced, which arrive without them.
            ShowConnectedGateways(_currentServices);

            Log.Trace("Client auto-update URL '" + authorizationData.ClientUpdateUrl + "'");

            if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
            {
                return;
            }

            // Once Dispose has started, an update URL is logged but no update is triggered.
            if (_disposing)
            {
                Log.Debug("Skipping auto-update because disposing");
                return;
            }

            Log.Debug("Found client update URL '" + authorizationData.ClientUpdateUrl + "'");
            _versionUpdateLogic.TriggerVersionUpdate(authorizationData.ClientUpdateUrl);
        }

        /// <summary>
        /// Marks disposal so token updates stop triggering auto-updates, disposes whatever
        /// sub-logics currently exist, and ends the Start loop after its current iteration.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Begin dispose");
            _disposing = true;
            _loginErrorMessage = null;
            _tunDriverLogic?.Dispose();
            _controllerLogic?.Dispose();
            _loginLogic?.Dispose();
            _sitesLogic?.Dispose();
            _siteStatusProvider?.Dispose();
            Shutdown();

            _tokenProvider.OnClaimsTokenUpdated -= TokenProviderOnClaimsTokenUpdated;
            _actionCenterProvider.OnLogout -= HandleOnLogout;
            _actionCenterProvider.OnReady -= HandleOnReady;
            Log.Debug("Dispose finished");
        }

        /// <summary>
        /// Resets the session data shown in the UI and stored in the token provider; it does not
        /// change state or dispose sub-logics, which the transition that follows does.
        /// </summary>
        private void Logout()
        {
            Log.Info("Logging out from gateways and cleaning up.");
            _shouldAutoLogin = false;
            _currentServices.Clear();
            _actionCenterProvider.Services = _currentServices;
            _tokenProvider.CleanUp();
            _actionCenterProvider.Entitlements = new List<LiveEntitlementsInfo>();
            _actionCenterProvider.RingfenceRules = new List<RingfenceRuleContract>();
            Log.Info("Logout done.");
        }

        /// <summary>
        /// Start checks _keepRunning only at the top of its loop, so the running tick and its sleep
        /// finish before Start returns.
        /// </summary>
        public void Shutdown()
        {
            _keepRunning = false;
            _loginLogic?.Dispose();
        }

        /// <summary>
        /// Blocks the calling thread until Shutdown, HandleOnShutdown or Dispose clears
        /// _keepRunning.
        /// </summary>
        public void Start()
        {
            Log.Info("Process starting.");
            Log.Info("ApplicationVersion: " + ApplicationVersion.Current()?.Version);
            Log.Info("OSVersion: " + Environment.OSVersion);
            Log.Info("RuntimeVersion: " + Environment.Version);
            while (_keepRunning)
            {
                var currentTime = Time.GetTimeInSecondsSinceStart();
                Process(currentTime);
                System.Threading.Thread.Sleep(_processLoopWait);
            }
        }
        
        /// <summary>
        /// Applying the queued state first means a request from an event handler takes effect
        /// before the state's work in that same tick.
        /// </summary>
        private void Process(Time currentTime)
        {
            UpdateToQueuedState();

            _internalState.Process(currentTime);
            
            // The status is pushed here only when LoggedInState flagged a change; other status
            // changes reach the UI through NotifyNewState.
            if (_updateConnectionStatus == false)
            {
                return;
            }
            
            _actionCenterProvider.ConnectionStatus = _internalState.ConnectionStatus;
            _updateConnectionStatus = false;
        }

        /// <summary>
        /// Called by DoTransition after the old state is discarded and before _internalState is
        /// reassigned, so it must branch on the argument, not on _internalState.
        /// </summary>
        internal void PrepareState(IInternalState internalState)
        {
            Log.Debug($"Prepare state '{internalState.GetType()}'");

            if (internalState is LoggingInState)
            {
                // Each login attempt starts from fresh LoginData; LoggedInState then builds its
                // sub-logics from this same object.
                _loginData = new LoginData(_systemInformationProvider.DeviceInfo);
                string encodedMimeUrl = null;
                // The stored URL is used by one login only and cleared, so a later login starts
                // without it.
                if (!string.IsNullOrEmpty(_mimeUrl))
                {
                    encodedMimeUrl = _mimeUrl;
                    _mimeUrl = null;
                }
                _loginLogic = _loginLogicFactory.Create(_loginData, _shouldAutoLogin, encodedMimeUrl);
            }

            if (internalState is LoggedInState)
            {
                // Creation order follows the dependencies: the tun driver and sites logic need the
                // site status provider, and the sites logic also needs the remedy logic, which
                // first consumes the consumables carried in the login data.
                _siteStatusProvider = _siteStatusProviderFactory.Create(_loginData);
                _tunDriverLogic = _tunDriverLogicFactory.Create(_siteStatusProvider);
                _tunDriverLogic.OnTunDriverSettingsChanged += HandleOnTunDriverSettingsChanged;

                _actionLifeCycleLogic = _remedyLogicFactory.Create(_loginData);
                _actionLifeCycleLogic.Consume(_loginData.Consumables);
                _sitesLogic = _sitesLogicFactory.Create(_siteStatusProvider, _actionLifeCycleLogic);
                _controllerLogic = _controllerLogicFactory.Create(_loginData);
                _controllerLogic.OnLogout += HandleOnLogout;
                _clientIdleLogic = _clientIdleLogicFactory.Create();
                _clientIdleLogic.OnTrigger += SignOutAfterIdle;
                // Runs after every sub-logic exists, so any handlers it triggers find them in
                // place.
                _siteStatusProvider.UpdateSiteConfig();
            }
        }
        private void HandleOnTunDriverSettingsChanged(LiveTunServiceContract settings)
        {
            _actionCenterProvider.TunServiceSettings = settings;
        }

        /// <summary>
        /// Runs before PrepareState of the next state; releasing the state's own objects first
        /// keeps the old and new sub-logics from overlapping.
        /// </summary>
        internal void DiscardState(IInternalState internalState)
        {
            Log.Debug($"Discard state '{internalState.GetType()}'");

            if (internalState is LoggingInState)
            {
                // Only the reference is dropped; HandleOnEncodedMimeUrlInvoked relies on it being
                // null outside logging in.
                _loginLogic = null;
            }

            // The tun driver, site status provider and sites logic stay alive here, so they are
            // still usable while the disconnect runs.
            if (internalState is LoggedInState)
            {
                _tunDriverLogic.OnTunDriverSettingsChanged -= HandleOnTunDriverSettingsChanged;
                _actionLifeCycleLogic = null;
                _controllerLogic.OnLogout -= HandleOnLogout;
                _controllerLogic.Dispose();
                _controllerLogic = null;
                _clientIdleLogic.OnTrigger -= SignOutAfterIdle;
                _clientIdleLogic = null;
            }

            // _loginData is kept until now because ClearLoginSettings needs its controller URL
            // during ProcessDisconnecting.
            if (internalState is DisconnectingState)
            {
                _tunDriverLogic.Dispose();
                _tunDriverLogic = null;
                _siteStatusProvider.Dispose();
                _siteStatusProvider = null;
                _sitesLogic.Dispose();
                _sitesLogic = null;
                _loginData = null;
            }
        }

        /// <summary>
        /// Does nothing while the platform says the client should not be running. The services
        /// update comes last because it reads the tun driver's connected settings and the sites
        /// synchronized just before.
        /// </summary>
        internal void ProcessSubLogic(Time currentTime)
        {
            if (!_platformTools.ShouldIBeRunning)
            {
                return;
            }

            _clientIdleLogic.Process(currentTime);
            _actionLifeCycleLogic.Process(currentTime);
            _controllerLogic.Process(currentTime);
            ProcessTunDriver(currentTime);
            _sitesLogic.SynchronizeSites(_siteStatusProvider.Sites, currentTime);
            UpdateAvailableServices();
        }

        /// <summary>
        /// Reached only from LoggingInState.Process, so the switch to LoggedInState happens
        /// mid-tick rather than through the queue.
        /// </summary>
        internal void ProcessLoggingIn(Time currentTime)
        {
            // The pending error is shown to the login logic once and cleared even if the login is
            // not finished.
            var finishedLogin = _loginLogic.Process(_loginErrorMessage);
            _loginErrorMessage = null;

            // A shutdown request during login keeps the machine out of LoggedInState so no
            // sub-logics are built.
            if (!finishedLogin || !_keepRunning)
            {
                return;
            }

            // UI notification is deferred until the first logged-in work below has run.
            UpdateInternalState(new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout),
                false);

            // Consumer notifications are off during the first pass so intermediate changes are not
            // sent; the finally block restores the previous setting even if processing throws.
            var shouldNotifyConsumer = _actionCenterProvider.ShouldNotifyConsumer;
            _actionCenterProvider.ShouldNotifyConsumer = false;
            try
            {
                ProcessTunDriver(currentTime);
                ProcessSubLogic(currentTime);
            }
            finally
            {
                _actionCenterProvider.ShouldNotifyConsumer = shouldNotifyConsumer;
            }

            // One status push after the first pass replaces the one skipped by updateUi false.
            NotifyNewState(_internalState);
        }

        /// <summary>
        /// Runs the whole disconnect in one tick and ends in LoggingInState, whose preparation
        /// disposes the tun driver, sites and site status objects and builds a new login with
        /// auto-login off.
        /// </summary>
        internal void ProcessDisconnecting()
        {
            Log.Info("Disconnecting.");
            _actionCenterProvider.ShouldNotifyConsumer = false;
            // When credentials are removed, remember-me is also turned off on the selected
            // provider and saved, so the next login does not restore them.
            if (_removeCredentialsOnLogout)
            {
                ClearLoginSettings();
                var selectedProvider = SelectedProviderSettings.GetSelectedProvider(_settingsManager);
                if (selectedProvider is IRememberMe rememberMe)
                {
                    rememberMe.SetRememberMe(false);
                    SelectedProviderSettings.SetSelectedProvider(_settingsManager, selectedProvider);
                }
            }

            Logout();
            // The UI is cleaned and the full state resent only after the new login state exists,
            // with notifications off until then.
            UpdateInternalState(new LoggingInState(this));
            _actionCenterProvider.CleanUp();
            _actionCenterProvider.ShouldNotifyConsumer = true;
            _actionCenterProvider.SendCurrentState();
            
            Log.Debug($"[ProcessLogic: disconnect complete, internalstate '{_internalState}']");
        }

        public void ProcessTunDriver(Time currentTime)
        {
            try
            {
                _tunDriverLogic.Process(currentTime);
            }
            catch (ApiVersionIncompatibleException e)
            {
                // An incompatible driver API is only logged; the session stays logged in.
                Log.Error("Incompatible TUN driver detected. Details: " + e.Message);
            }
            catch (TunDriverMalfunctionException e)
            {
                // A malfunction queues a logout that keeps credentials and carries the error to
                // the next login screen.
                Log.Error("Error in TUN driver. Error: " + e.Message);
                HandleOnLogout(false, new ErrorMessage(e.Message));
            }
        }

        /// <summary>
        /// Takes the queued request into a local so the value checked and applied is the same one
        /// even if a handler writes the field meanwhile.
        /// </summary>
        private void UpdateToQueuedState()
        {
            var queuedState = _queuedState;
            if (queuedState == null)
            {
                return;
            }

            Log.Debug($"Queued state '{queuedState}']");
            // Disconnecting clears the UI before the transition runs.
            if (queuedState is DisconnectingState)
            {
                _actionCenterProvider.CleanUp();
            }

            UpdateInternalState(queuedState);

            // The queued state is cleared even when the transition is rejected, so an invalid
            // request is dropped instead of retried every tick. A newer request queued meanwhile
            // stays.
            System.Threading.Interlocked.CompareExchange(ref _queuedState, null, queuedState);
        }

        /// <summary>
        /// Checks for post-upgrade work and user approval each time the UI connects. From idle this
        /// queues the first login; in any other state it re-enables notifications and resends the
        /// current state to the newly connected UI.
        /// </summary>
        private void HandleOnReady()
        {
            Log.Info("UI connected.");
            _versionUpdateLogic.CheckPostUpgrade();
            _userApprovalLogic.ShowUserApprovalIfNeeded();
            if (_internalState is IdleState)
            {
                _queuedState = new LoggingInState(this);
            }
            else
            {
                _actionCenterProvider.ShouldNotifyConsumer = true;
                _actionCenterProvider.SendCurrentState();
            }
        }

        /// <summary>
        /// Drops any pending transition and turns notifications back on.
        /// </summary>
        private void ActionCenterProviderOnCleanUpState()
        {
            _actionCenterProvider.ShouldNotifyConsumer = true;
            _queuedState = null;
        }

        /// <summary>
        /// Only records the request; the disconnect runs on a later tick. DisconnectingState is
        /// valid only from LoggedInState, so from other states the queued request is rejected and
        /// dropped, while the error message is still kept for the next login tick.
        /// </summary>
        private void HandleOnLogout(bool removeCredentials, ErrorMessage errorMessage)
        {
            _actionCenterProvider.ShouldNotifyConsumer = false;
            Log.Debug($"Logout request with '{removeCredentials}'");
            _removeCredentialsOnLogout = removeCredentials;
            _queuedState = new DisconnectingState(this);
            _loginErrorMessage = errorMessage;
        }

        private void HandleOnShutdown()
        {
            Log.Debug("Shutdown requested");
            _keepRunning = false;
            _loginLogic?.Dispose();
        }
        
        private void HandleOnWipeData()
        {
            _secureStorage.Wipe();
            _settingsManager.Wipe();
        }

        private void HandleOnSettingsUpdate(AppSettings settings)
        {
            _settingsManager.AutoStart = settings.AutoStart;
        }

        /// <summary>
        /// _loginLogic is non-null only in LoggingInState, so a URL arriving then restarts the
        /// current login; otherwise it waits in _mimeUrl, keeping only the latest.
        /// </summary>
        private void HandleOnEncodedMimeUrlInvoked(string url)
        {
            if (_loginLogic == null)
            {
                _mimeUrl = url;
            }
            else
            {
                _loginLogic.RestartFromControllerUrl(url);
            }
        }

        private void HandleOnLocaleInvoked(string locale)
        {
            Log.Info($"Setting locale to {locale}.");
            I18NHelper.SetLanguageFromLocale(locale);
        }

        /// <summary>
        /// Sends a logged-in session back to Connecting with a fresh timeout and pushes that status
        /// at once; in other states only the tun driver call and the push can apply.
        /// </summary>
        private void HandleOnReinitializeConnections()
        {
            Log.Info("Site connections will be reinitialized.");
            _tunDriverLogic?.ReinitializeConnections();
            (_internalState as LoggedInState)?.ResetTimeout(_settingsManager.TimeoutSettings.ConnectingStatusTimeout);
            NotifyNewState(_internalState);
        }

        private void HandleOnConfirmVersionUpdateInvoked()
        {
            _versionUpdateLogic.ConfirmVersionUpdate();
        }

        /// <summary>
        /// Only flags the change; Process sends the status at the end of the current tick.
        /// </summary>
        public void RefreshConnectionStatus()
        {
            _updateConnectionStatus = true;
        }
        

        /// <summary>
        /// A rejected transition leaves the state unchanged and sends nothing. An accepted one has
        /// already discarded the old state and prepared the new one inside DoTransition.
        /// </summary>
        private void UpdateInternalState(IInternalState newState, bool updateUi = true)
        {
            if (!_internalState.DoTransition(newState))
            {
                return;
            }

            Log.Debug($"[UpdateInternalState: newLogicState '{newState}', prev '{_internalState}']");
            _internalState = newState;

            if (updateUi == false)
            {
                return;
            }

            NotifyNewState(newState);
        }

        /// <summary>
        /// Forces notification on for this single status push and then restores the previous
        /// setting, so a suppressed consumer still learns of state changes. Any exception from the
        /// provider is swallowed.
        /// </summary>
        private void NotifyNewState(IInternalState state)
        {
            var prevNotifyConsumer = _actionCenterProvider.ShouldNotifyConsumer;

            try
            {
                _actionCenterProvider.ShouldNotifyConsumer = true;

                _actionCenterProvider.ConnectionStatus = state.ConnectionStatus;
            }
            catch (Exception) { }

            _actionCenterProvider.ShouldNotifyConsumer = prevNotifyConsumer;
        }

        /// <summary>
        /// The name is set to an empty string because all three parts are empty. Requires
        /// _loginData, which is still set while disconnecting.
        /// </summary>
        private void ClearLoginSettings()
        {
            UpdateDisplayName(string.Empty, string.Empty, string.Empty);
            Log.Info("Removing VPN certificate.");
            _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);
            Log.Info("Removing credentials.");
            _secureStorage.RemoveCredentials();
        }

        /// <summary>
        /// Example: 3 services with 2 connected gives Partially, 3 with 3 gives All. Zero connected
        /// is checked first, so an empty list gives None, not All.
        /// </summary>
        public ConnectedSitesStatus GetConnectedSites()
        {
            var services = _sitesLogic.GetServices(_tunDriverLogic.TunSettings.Connected);
            var connected = services.Count(service => service.Connected);
            if (connected == 0)
            {
                return ConnectedSitesStatus.None;
            }

            return connected == services.Count ? ConnectedSitesStatus.All : ConnectedSitesStatus.Partially;
        }

        /// <summary>
        /// The UI receives the list only when it differs from the previous one, but the stored list
        /// is replaced every tick.
        /// </summary>
        private void UpdateAvailableServices()
        {
            var newServices = _sitesLogic.GetServices(_tunDriverLogic.TunSettings.Connected);

            if (VpnService.AreServicesEqual(newServices, _currentServices) == false)
            {
                _actionCenterProvider.Services = newServices;
                ShowConnectedGateways(newServices);
            }

            _currentServices = newServices;
        }

        /// <summary>
        /// Each entitlement takes the gateway of the first service whose Name equals its SiteName,
        /// or null when none matches. Assigning the list to itself makes the provider's setter run
        /// so the changed items are published.
        /// </summary>
        private void ShowConnectedGateways(List<VpnService> services)
        {
            foreach (var info in _actionCenterProvider.Entitlements)
            {
                info.ConnectedGateway = services.FirstOrDefault(service => service.Name == info.SiteName)?.ConnectedGateway;
            }
            _actionCenterProvider.Entitlements = _actionCenterProvider.Entitlements;
        }

        /// <summary>
        /// Uses the normal logout path with credentials kept, passing a localized warning for the
        /// next login screen.
        /// </summary>
        private void SignOutAfterIdle()
        {
            Log.Info("Signing out after staying idle.");
            HandleOnLogout(false, new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));
        }
    }

    /// <summary>
    /// Base for the four states: each holds its ConnectionStatus, decides which next states it
    /// accepts, and does its tick's work by calling back into BusinessLogic.
    /// </summary>
    internal abstract class InternalState : IInternalState
    {
        protected readonly BusinessLogic BusinessLogic;
        public ConnectionStatus ConnectionStatus { get; protected set; }

        internal InternalState(BusinessLogic businessLogic, ConnectionStatus status)
        {
            ConnectionStatus = status;
            BusinessLogic = businessLogic;
        }

        protected abstract bool IsValidTransition(IInternalState newState);
        public abstract void Process(Time currentTime);

        /// <summary>
        /// Teardown of this state runs before preparation of the next, and neither runs for a
        /// rejected transition.
        /// </summary>
        public bool DoTransition(IInternalState newState)
        {
            if (!IsValidTransition(newState))
            {
                return false;
            }

            BusinessLogic.DiscardState(this);
            BusinessLogic.PrepareState(newState);
            return true;
        }
    }

    /// <summary>
    /// Waits for the UI-ready event; Process does nothing. Accepts LoggingInState, or LoggedInState
    /// directly.
    /// </summary>
    internal class IdleState : InternalState
    {
        public IdleState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Idle)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is LoggingInState || newState is LoggedInState;
        }

        public override void Process(Time currentTime)
        {
        }

        public override string ToString()
        {
            return "idle";
        }
    }

    /// <summary>
    /// Reports Disconnected while the login logic runs; its only exit is LoggedInState.
    /// </summary>
    internal class LoggingInState : InternalState
    {
        public LoggingInState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Disconnected)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is LoggedInState;
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessLoggingIn(currentTime);
        }

        public override string ToString()
        {
            return "loggingIn";
        }
    }

    /// <summary>
    /// Connected phase; it reports Connecting until the check in Process settles the status, and
    /// its only exit is DisconnectingState.
    /// </summary>
    internal class LoggedInState : InternalState
    {
        private Timeout _connectingTimeout;

        public LoggedInState(BusinessLogic businessLogic, int connectingStatusTimeout) : base(businessLogic, ConnectionStatus.Connecting)
        {
            ResetTimeout(connectingStatusTimeout);
        }

        /// <summary>
        /// Goes back to Connecting; the timeout starts on the next Process.
        /// </summary>
        public void ResetTimeout(int connectingStatusTimeout)
        {
            ConnectionStatus = ConnectionStatus.Connecting;
            _connectingTimeout = new Timeout(connectingStatusTimeout);
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is DisconnectingState;
        }

        /// <summary>
        /// Stays Connecting until every site is connected or the timeout has passed; from then on
        /// the status follows the connected sites.
        /// </summary>
        public override void Process(Time currentTime)
        {
            // Starting the timeout on the first tick rather than in the constructor makes the
            // waiting period count from when processing begins.
            if (_connectingTimeout.TimeoutBehavior == Timeout.Behavior.Inactive)
            {
                _connectingTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
            }

            BusinessLogic.ProcessSubLogic(currentTime);

            var connectedSites = BusinessLogic.GetConnectedSites();
            // Example: with 1 of 2 sites connected the state stays Connecting until the timeout
            // passes, then becomes PartiallyConnected; with 2 of 2 it becomes Connected at once.
            if (ConnectionStatus == ConnectionStatus.Connecting &&
                connectedSites != BusinessLogic.ConnectedSitesStatus.All &&
                !_connectingTimeout.HasTimedOut(currentTime))
            {
                return;
            }

            var status = connectedSites == BusinessLogic.ConnectedSitesStatus.All ? ConnectionStatus.Connected
                : connectedSites == BusinessLogic.ConnectedSitesStatus.Partially ? ConnectionStatus.PartiallyConnected
                : ConnectionStatus.NoneConnected;
            // RefreshConnectionStatus is called only when the status actually changes, so an
            // unchanged status is not resent each tick.
            if (status == ConnectionStatus)
            {
                return;
            }

            ConnectionStatus = status;
            BusinessLogic.RefreshConnectionStatus();
        }

        public override string ToString()
        {
            return "loggedIn";
        }
    }

    /// <summary>
    /// Reports Disconnecting; its only exit is LoggingInState, which ProcessDisconnecting requests
    /// itself.
    /// </summary>
    internal class DisconnectingState : InternalState
    {
        public DisconnectingState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Disconnecting)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is LoggingInState;
        }

        /// <summary>
        /// Does the whole disconnect in one call, leaving the machine in LoggingInState when it
        /// returns.
        /// </summary>
        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessDisconnecting();
        }

        public override string ToString()
        {
            return "disconnecting";
        }
    }
}
