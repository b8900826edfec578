/*
 * Holds the list of pending user actions and the client-wide state, such as connection status,
 * display name, services, entitlements, ringfence rules, tun settings and app settings, and turns
 * changes into events for the UI. Providers queue actions with RequestNewInput and drop them with
 * RemoveRequest or RemoveRequestWithType. After OnPendingConsumerActionsUpdated, consumers read a
 * copy of the list through GetPendingConsumerActions. State notifications are gated by
 * ShouldNotifyConsumer, while command methods such as Logout, Shutdown, Ready and WipeData raise
 * their events unconditionally. ConnectionStatusExtensions groups status values into logged-in,
 * disconnected and idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Vpn;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui
{
    public class ActionCenter : IActionCenterConsumer, IActionCenterProvider
    {
        private bool _hasPendingVersionUpdate;
        /// <summary>
        /// Kept in insertion order; RequestNewInput adds an action only if Contains does not
        /// already find it.
        /// </summary>
        private readonly List<IAction> _actions;
        /// <summary>
        /// When false, setters still store their values but raise nothing, and nothing is replayed
        /// when it turns true again; SendCurrentState only resends the pending-actions event.
        /// </summary>
        public bool ShouldNotifyConsumer { get; set; }
        public event OnPendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        public event OnConnectionStatusDelegate OnConnectionStatus;
        public event DisplayNameUpdatedDelegate OnDisplayNameUpdated;
        public event StatusMessageUpdatedDelegate OnStatusMessageUpdated;
        public event ServiceUpdatedDelegate OnServiceUpdated;
        public event EntitlementUpdatedDelegate OnEntitlementUpdated;
        public event SettingsUpdatedDelegate OnSettingsUpdated;
        public event EncodedMimeUrlInvokedDelegate OnEncodedMimeUrlInvoked;
        public event OnLocaleInvokedDelegate OnLocaleInvoked;
        public event OnReinitializeConnectionsDelegate OnReinitializeConnections;
        public event OnCleanUpStateDelegate OnCleanUpState;
        public event TunDriverSettingsChangedDelegate OnTunDriverSettingsChanged;
        public event OnConfirmVersionUpdateDelegate OnConfirmVersionUpdateInvoked;
        public event OnPendingUpdateDelegate OnPendingUpdateChanged;
        public event ShutdownDelegate OnShutdown;
        public event LogoutDelegate OnLogout;
        public event ReadyDelegate OnReady;
        public event WipeDataDelegate OnWipeData;
        public AppSettings AppSettings { get; set; }
        public string IdentityProviderName { get; set; }
        public Uri ControllerUrl { get; set; }
        public string OneTimeCaFingerprint { get; set; }
        public bool DeviceRingfence { get; set; }
        public string TunIp4 { get; set; }
        public string TunIp6 { get; set; }

        public bool HasPendingVersionUpdate
        {
            get => _hasPendingVersionUpdate;
            set
            {
                // OnPendingUpdateChanged fires only on an actual change, e.g. false to true, never
                // on true to true.
                if (_hasPendingVersionUpdate == value)
                {
                    return;
                }
                _hasPendingVersionUpdate = value;
                OnPendingUpdateChanged?.Invoke();
            }
        }

        private string _displayName = "";

        public string DisplayName
        {
            get => _displayName;
            // Unlike ConnectionStatus, this notifies even when the same name is set again.
            set
            {
                _displayName = value;
                NotifyOnDisplayNameUpdated(_displayName);
            }
        }

        private string _statusMessage = "";

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                NotifyOnStatusMessageUpdated(_statusMessage);
            }
        }

        private ConnectionStatus _status = ConnectionStatus.Idle;

        public ConnectionStatus ConnectionStatus
        {
            get => _status;
            set
            {
                if (_status == value)
                {
                    return;
                }

                Log.Debug($"New connection status '{_status}'");
                // The message is cleared through the field, so the clearing raises no
                // OnStatusMessageUpdated event.
                _statusMessage = "";
                _status = value;
                NotifyOnConnectionStatusUpdates(_status);
            }
        }

        private List<VpnService> _services = new List<VpnService>();

        public List<VpnService> Services
        {
            get => _services;
            set
            {
                // Only replacing the list raises the event; adding to the list returned by the
                // getter notifies no one.
                _services = value;
                NotifyOnServiceUpdated();
            }
        }

        private List<LiveEntitlementsInfo> _entitlements = new List<LiveEntitlementsInfo>();

        public List<LiveEntitlementsInfo> Entitlements
        {
            get => _entitlements;
            set
            {
                _entitlements = value;
                NotifyOnEntitlementUpdated();
            }
        }

        private List<RingfenceRuleContract> _ringfenceRules = new List<RingfenceRuleContract>();

        public List<RingfenceRuleContract> RingfenceRules
        {
            get => _ringfenceRules;
            set
            {
                _ringfenceRules = value;
                // Ringfence rule changes share the entitlement event; there is no separate event
                // for them.
                NotifyOnEntitlementUpdated();
            }
        }

        private LiveTunServiceContract _tunServiceSettings = new LiveTunServiceContract();

        public LiveTunServiceContract TunServiceSettings
        {
            get => _tunServiceSettings;
            set
            {
                _tunServiceSettings = value;
                NotifyOnTunServiceSettingsChanged();
            }
        }

        public ActionCenter()
        {
            ShouldNotifyConsumer = true;
            _actions = new List<IAction>();
        }

        /// <summary>
        /// Resends only the pending-actions notification, not status, name or other state.
        /// </summary>
        public void SendCurrentState()
        {
            NotifyOnPendingConsumerActionsUpdated();
        }

        public void Dispose()
        {
            CleanUp();
        }

        public void CleanUp()
        {
            // Services are reset through the field, so no OnServiceUpdated event fires here.
            _services = new List<VpnService>();
            foreach (var action in _actions)
            {
                (action as OtpAction)?.StopTask();
            }

            _actions.Clear();

            NotifyOnPendingConsumerActionsUpdated();
        }

        public void CleanState()
        {
            Log.Debug("Clean state");
            OnCleanUpState?.Invoke();
        }

        /// <summary>
        /// The error and the clearCredentials flag are passed straight to OnLogout subscribers,
        /// which decide what to do with them.
        /// </summary>
        public void Logout(ErrorMessage errorMessage = null, bool clearCredentials = true)
        {
            Log.Debug("[Logout]");
            NotifyOnLogout(clearCredentials, errorMessage);
        }

        public void Shutdown()
        {
            Log.Debug("[Shutdown]");
            NotifyOnShutdown();
        }

        public void WipeData()
        {
            Log.Debug("[WipeData]");
            NotifyOnWipeData();
        }

        public void Ready()
        {
            Log.Debug("[Ready]");
            NotifyOnReady();
        }

        public void SetAutoStart(bool autoStart)
        {
            // AppSettings must have been assigned first, or this throws a NullReferenceException.
            AppSettings.AutoStart = autoStart;
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void SetEncodedMimeUrl(string url)
        {
            OnEncodedMimeUrlInvoked?.Invoke(url);
        }

        public void SetLocale(string locale)
        {
            OnLocaleInvoked?.Invoke(locale);
        }

        public void ConfirmVersionUpdate()
        {
            OnConfirmVersionUpdateInvoked?.Invoke();
        }

        public void ReinitializeConnections()
        {
            OnReinitializeConnections?.Invoke();
        }

        public List<IAction> GetPendingConsumerActions()
        {
            Log.Debug("[GetPendingConsumerActions]");
            // Returns a copy so consumers can iterate while providers add or remove actions.
            return new List<IAction>(_actions);
        }

        public void RequestNewInput(IAction action)
        {
            var remedyAction = action as IRemedyAction;
            if (remedyAction != null)
            {
                // Changed is true only while the state change and notification below run, so
                // handlers reading it during those events see the action as changed; it is reset
                // afterwards.
                remedyAction.Changed = true;
            }

            if (!_actions.Contains(action))
            {
                AddAction(action);
            }

            Log.Debug("[RequestNewInput: RequestNewInput]");
            // If the action is already waiting, no state event fires, but the consumer is still
            // notified, so calling this again for a queued action refreshes it, e.g. to show a new
            // ErrorMessage.
            action.WaitForUserInput();
            NotifyActionUpdated(action);
            
            if (remedyAction != null)
            {
                remedyAction.Changed = false;
            }
        }

        public bool Exists(IAction action)
        {
            // Matches by reference with ==, whereas the other lookups use Contains and so Equals.
            return _actions.Exists(existingAction => existingAction == action);
        }

        public void RemoveRequest(IAction action, bool silent = false)
        {
            Log.Debug("[CreateActionRequest: ConsumerAction]");
            RemoveAction(action, silent);
        }

        public void RemoveRequestWithType(string actionType)
        {
            Log.Debug($"[RemoveRequestWithType: {actionType}]");
            // Matches are collected first because RemoveAction changes _actions, and removing
            // inside the foreach would throw InvalidOperationException.
            var dropActions = new List<IAction>();
            foreach (var action in _actions)
            {
                // Builds a throwaway contract with the id "1" only to read its Type.
                if (action.CreateContract("1").Type == actionType)
                {
                    dropActions.Add(action);
                }
            }

            foreach (var action in dropActions)
            {
                RemoveAction(action);
            }
        }

        private void NotifyActionUpdated(IAction action)
        {
            if (action != null)
            {
                NotifyOnPendingConsumerActionsUpdated();
            }
        }

        private void AddAction(IAction action)
        {
            _actions.Add(action);
        }

        private void RemoveAction(IAction action, bool silent = false)
        {
            // An action that is not in the list is ignored, and the consumer is not notified.
            if (!ActionAlreadyExist(action))
            {
                return;
            }

            try
            {
                _actions.Remove(action);
            }
            catch (ArgumentOutOfRangeException)
            {
                Log.Warn("Action already removed");
                return;
            }

            // Finish sets the action to Done, which fires the action's own OnStateUpdated even
            // when silent is true.
            action.Finish();

            // Silent removal skips only the consumer notification, e.g. when a caller will requeue
            // or refresh the list itself.
            if (!silent)
            {
                NotifyActionUpdated(action);
            }
        }

        private bool ActionAlreadyExist(IAction action)
        {
            return _actions.Contains(action);
        }

        private void NotifyOnShutdown()
        {
            OnShutdown?.Invoke();
        }

        private void NotifyOnWipeData()
        {
            OnWipeData?.Invoke();
        }

        private void NotifyOnLogout(bool removeCredentials, ErrorMessage errorMessage)
        {
            Log.Debug("[NotifyOnLogout]");
            OnLogout?.Invoke(removeCredentials, errorMessage);
        }

        private void NotifyOnReady()
        {
            Log.Debug("[NotifyOnReady]");
            OnReady?.Invoke();
        }

        private void NotifyOnPendingConsumerActionsUpdated()
        {
            // The flag is logged before the check, so suppressed notifications still leave a trace
            // entry.
            Log.Trace($"Should notify set to '{ShouldNotifyConsumer}'");
            if (!ShouldNotifyConsumer)
            {
                return;
            }

            Log.Debug("[NotifyOnPendingConsumerActionsUpdated]");
            OnPendingConsumerActionsUpdated?.Invoke();
        }

        private void NotifyOnConnectionStatusUpdates(ConnectionStatus status)
        {
            if (!ShouldNotifyConsumer)
            {
                return;
            }

            Log.Debug("[NotifyOnConnectionStatusUpdates]");
            OnConnectionStatus?.Invoke(status);
        }

        private void NotifyOnDisplayNameUpdated(string displayName)
        {
            if (!ShouldNotifyConsumer)
            {
                return;
            }

            Log.Debug("[NotifyOnDisplayNameUpdated]");
            OnDisplayNameUpdated?.Invoke(displayName);
        }

        private void NotifyOnStatusMessageUpdated(string statusMessage)
        {
            if (!ShouldNotifyConsumer)
            {
                return;
            }

            Log.Debug("[NotifyOnStatusMessageUpdated]");
            OnStatusMessageUpdated?.Invoke(statusMessage);
        }

        private void NotifyOnServiceUpdated()
        {
            if (!ShouldNotifyConsumer)
            {
                return;
            }

            Log.Debug("[NotifyOnServiceUpdated]");
            OnServiceUpdated?.Invoke();
        }

        private void NotifyOnEntitlementUpdated()
        {
            if (!ShouldNotifyConsumer)
            {
                return;
            }

            Log.Debug("[NotifyOnEntitlementUpdated]");
            OnEntitlementUpdated?.Invoke();
        }

        private void NotifyOnTunServiceSettingsChanged()
        {
            if (!ShouldNotifyConsumer) return;
            Log.Debug("NotifyOnTunServiceSettingsChanged");
            OnTunDriverSettingsChanged?.Invoke();
        }

        private void NotifyOnSettingsUpdated(AppSettings settings)
        {
            if (!ShouldNotifyConsumer)
            {
                return;
            }
            
            Log.Debug("[NotifyOnSettingsUpdated]");
            OnSettingsUpdated?.Invoke(settings);
        }
    }

    /// <summary>
    /// Groups ConnectionStatus values for callers that need a coarse answer.
    /// </summary>
    public static class ConnectionStatusExtensions
    {
        public static bool IsLoggedIn(this ConnectionStatus connectionStatus)
        {
            // Counts Connecting, NoneConnected and PartiallyConnected as logged in; Idle and the
            // disconnect states do not count.
            return connectionStatus == ConnectionStatus.Connected
                   || connectionStatus == ConnectionStatus.Connecting
                   || connectionStatus == ConnectionStatus.NoneConnected
                   || connectionStatus == ConnectionStatus.PartiallyConnected;
        }

        public static bool IsDisconnected(this ConnectionStatus connectionStatus)
        {
            // Counts both the finished state and the one still in progress.
            return connectionStatus == ConnectionStatus.Disconnected
                   || connectionStatus == ConnectionStatus.Disconnecting;
        }

        public static bool IsIdle(this ConnectionStatus connectionStatus)
        {
            return connectionStatus == ConnectionStatus.Idle;
        }
    }
}
