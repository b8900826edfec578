/*
 * Turns the action center consumer's state into UI snapshots and carries UI commands back to it.
 * Every consumer change event rebuilds a full LiveUiContract and hands it to ILiveApp.Save, and
 * GetStatus returns the same snapshot on request; both build it under _lock. Pending actions get
 * string ids the first time a snapshot includes them, and CancelTask and FeedTask look actions up
 * only by those ids. SetControllerUrl, Login and GetAppStatus require the consumer to be a
 * ServiceActionCenter.
 */
using Newtonsoft.Json.Linq;
using Shared.Client.App;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Types;
using Shared.Client.Url;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Utility.Version;
using System;
using System.Linq;
using System.Diagnostics;
using ConnectionStatus = Shared.Client.Logic.Components.Ui.ConnectionStatus;

namespace Shared.Client.Service.AppConnection
{
    public class LiveLogic
    {
        /// <summary>
        /// Serializes GetStatus and SendUiRootModel, so two snapshots are never built at once and
        /// one action cannot get two ids.
        /// </summary>
        private readonly object _lock = new object();

        private readonly ILiveApp _app;
        private readonly Boolean _useLimitedRpc;

        /// <summary>
        /// Maps each pending IAction to the id sent to the UI, and back. Snapshot building adds
        /// entries, and FindAction looks them up.
        /// </summary>
        private readonly BiDirectionalDictionary<IAction> _actionToUi;

        /// <summary>
        /// Static, so all LiveLogic instances in the process draw ids from one counter.
        /// </summary>
        private static int _uniqueId;

        public IActionCenterConsumer Consumer { get; }

        public LiveLogic(IActionCenterConsumer actionCenter, ILiveApp app, Boolean useLimitedRpc = false)
        {
            _app = app;
            _useLimitedRpc = useLimitedRpc;
            _actionToUi = new BiDirectionalDictionary<IAction>();

            Consumer = actionCenter;
            // Each event triggers a full snapshot push. The lambdas drop their argument because
            // the snapshot reads current values from Consumer.
            Consumer.OnPendingConsumerActionsUpdated += SendUiRootModel;
            Consumer.OnConnectionStatus += (status) => SendUiRootModel();
            Consumer.OnStatusMessageUpdated += (statusMessage) => SendUiRootModel();
            Consumer.OnDisplayNameUpdated += (name) => SendUiRootModel();
            Consumer.OnServiceUpdated += SendUiRootModel;
            Consumer.OnEntitlementUpdated += SendUiRootModel;
            Consumer.OnTunDriverSettingsChanged += SendUiRootModel;
            Consumer.OnPendingUpdateChanged += SendUiRootModel;
        }

        private static String GenerateNewId()
        {
            // Interlocked.Increment returns the new value, so ids run "1", "2" and so on, without
            // repeats even under concurrent calls.
            return System.Threading.Interlocked.Increment(ref _uniqueId).ToString();
        }

        public void Ready()
        {
            Log.Info("UI is ready.");
            Consumer.Ready();
        }

        public LiveUiContract GetStatus()
        {
            lock (_lock)
            {
                return CreateLiveUiContract();
            }
        }

        private IAction FindAction(String id)
        {
            // An unknown id throws here, and the exception travels back through the calling RPC
            // method.
            if (!_actionToUi.GetObjectFromId(id, out IAction action))
            {
                throw new Exception("Could not find task:" + id);
            }
            return action;
        }

        public void CancelTask(String id)
        {
            Log.Debug($"[CancelTask: id '{id}']");

            IAction action = FindAction(id);
            if (action == null)
                return;

            action.Cancel();
        }

        public void FeedTask(String id, JContainer contract)
        {
            Log.Trace($"[FeedTask: id '{id}']");

            // FindAction sits outside the try, so an unknown id still propagates. Only conversion
            // and submit failures are logged and swallowed.
            IAction action = FindAction(id);
            try
            {
                // The JSON is converted to the action's own ContractType and then cast with as. A
                // type that is not a LiveActionContract yields null, and a null contract also
                // submits null.
                action.SubmitResponse(contract?.ToObject(action.ContractType) as LiveActionContract);
            }
            catch (Exception e)
            {
                Log.Error($"Failed to convert or submit contract: {e.Message}");
            }
        }

        /// <summary>
        /// Virtual so a subclass can report more versions. This version fills only Client, with the
        /// running application version.
        /// </summary>
        protected virtual LiveProductVersionsContract GetProductVersions()
        {
            return new LiveProductVersionsContract
            {
                Client = ApplicationVersion.Current().Version
            };
        }

        private void SendUiRootModel()
        {
            // Keeps _lock across both building and Save, so each snapshot is handed off before the
            // next one is built.
            lock (_lock)
            {
                Log.Debug("[SendUiRootModel]");
                _app.Save(CreateLiveUiContract());
            }
        }

        private LiveUiContract CreateLiveUiContract()
        {
            var listOfServices = Consumer.Services.Select(service => new LiveServiceContract
            {
                Name = service.Name,
                Connected = service.Connected,
                Gateway = service.ConnectedGateway
            }).Cast<Object>().ToList();

            // Status is the enum name lowercased, e.g. Connecting becomes "connecting". AutoStart
            // falls back to false when AppSettings is null, and LimitedUi mirrors the constructor
            // flag.
            var liveUiContract = new LiveUiContract()
            {
                ControllerUrl = UrlFormatter.UserifyControllerUrl(Consumer.ControllerUrl),
                IdentityProviderName = Consumer.IdentityProviderName,
                User = new LiveUserContract() { Name = Consumer.DisplayName },
                Status = Consumer.ConnectionStatus.ToString().ToLowerInvariant(),
                StatusMessage = Consumer.StatusMessage,
                Services = listOfServices,
                Entitlements = Consumer.Entitlements,
                Versions = GetProductVersions(),
                Settings = new LiveAppSettingsContract
                {
                    AutoStart = Consumer.AppSettings?.AutoStart ?? false,
                    LimitedUi = _useLimitedRpc
                },
                RingfenceRules = Consumer.RingfenceRules,
                LiveTunServiceContract = Consumer.TunServiceSettings,
                HasPendingVersionUpdate = Consumer.HasPendingVersionUpdate
            };

            // Reuses an action's existing id and creates one only for first-seen actions, so ids
            // stay stable across snapshots. For example, A and B get "1" and "2"; a later snapshot
            // with A and a new C sends A as "1" and C as "3", if no other ids were issued in
            // between.
            foreach (IAction iAction in Consumer.GetPendingConsumerActions())
            {
                if (!_actionToUi.GetIdFromObject(iAction, out string id))
                {
                    id = GenerateNewId();
                    _actionToUi.AddObject(iAction, id);
                }
                liveUiContract.Tasks.Add(iAction.CreateContract(id));
            }

            return liveUiContract;
        }

        public void Logout(String reason)
        {
            Log.Info("Logout request received from UI.");
            // A reason that ParseReason maps to null means no error message is passed. Otherwise
            // the parsed text is wrapped in an ErrorMessage.
            String displayMessage = DisplayMessages.ParseReason(reason);
            Consumer.Logout(displayMessage != null ? new ErrorMessage(displayMessage) : null, true);
        }

        public void DisconnectSession()
        {
            Log.Info("Quit request received from mobile UI.");
            // Same consumer call as Logout, but with no message and false as the second argument.
            Consumer.Logout(null, false);
        }

        public void Shutdown()
        {
            Consumer.Shutdown();
        }

        public void Kamikaze()
        {
            Log.Info("Kamikaze request received from UI.");
            // Kills the current process at once, without going through the consumer's Shutdown.
            Process.GetCurrentProcess().Kill();
        }

        public void SetAutoStart(Boolean autoStart)
        {
            Consumer.SetAutoStart(autoStart);
        }

        public void SetEncodedMimeUrl(String url)
        {
            Consumer.SetEncodedMimeUrl(url);
        }

        public void SetLocale(String locale)
        {
            Consumer.SetLocale(locale);
        }

        public void ConfirmVersionUpdate()
        {
            Consumer.ConfirmVersionUpdate();
        }

        public void WipeData()
        {
            Consumer.WipeData();
        }

        public void ReinitializeConnections()
        {
            Consumer.ReinitializeConnections();
        }

        /// <summary>
        /// Hard cast: if Consumer is not a ServiceActionCenter, every member that uses this throws
        /// InvalidCastException.
        /// </summary>
        private ServiceActionCenter ServiceMode => (ServiceActionCenter) Consumer;

        public void SetControllerUrl(String url)
        {
            ServiceMode.Configurator.SetControllerUrl(url);
        }

        public void Login(String username, String password, String providerName)
        {
            ServiceMode.Configurator.Login(username, password, providerName);
        }

        public LiveAppStatusContract GetAppStatus()
        {
            var tokens = ServiceMode.Tokens;
            var status = Consumer.ConnectionStatus;
            // Entitlement tokens become their Raw strings, or an empty array when
            // AuthorizationData is null. ClaimsToken is null when no claims token exists.
            // IsComplete needs IsLoggedIn true and a state other than Connecting.
            return new LiveAppStatusContract
            {
                StateName = status.ToString().ToLowerInvariant(),
                EntitlementTokens = new EntitlementTokensContract { Tokens = tokens.AuthorizationData?.Tokens.Select(t => t.Raw).ToArray() ?? new String[0] },
                ClaimsToken = new ClaimsTokenContract { Tokens = tokens.ClaimsToken?.Token },
                IsComplete = status.IsLoggedIn() && status != ConnectionStatus.Connecting
            };
        }
    }
}
