using System;
using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Vpn;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Read-only state and commands for the consumer side. Changes are announced through the
    /// events.
    /// </summary>
    public interface IActionCenterConsumer
    {
        event OnPendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        event OnConnectionStatusDelegate OnConnectionStatus;
        event StatusMessageUpdatedDelegate OnStatusMessageUpdated;
        event DisplayNameUpdatedDelegate OnDisplayNameUpdated;
        event ServiceUpdatedDelegate OnServiceUpdated;
        event EntitlementUpdatedDelegate OnEntitlementUpdated;
        event TunDriverSettingsChangedDelegate OnTunDriverSettingsChanged;
        event OnPendingUpdateDelegate OnPendingUpdateChanged;

        List<VpnService> Services { get; }
        Uri ControllerUrl { get; }
        string IdentityProviderName { get; }
        string DisplayName { get; }
        ConnectionStatus ConnectionStatus { get; }
        string StatusMessage { get; }
        List<LiveEntitlementsInfo> Entitlements { get; }
        AppSettings AppSettings { get; }
        List<RingfenceRuleContract> RingfenceRules { get; }
        LiveTunServiceContract TunServiceSettings { get; }
        bool HasPendingVersionUpdate { get; }

        List<IAction> GetPendingConsumerActions();
        void Ready();
        /// <summary>
        /// By default, credentials are cleared.
        /// </summary>
        void Logout(ErrorMessage errorMessage = null, bool clearCredentials = true);
        void Shutdown();
        void SetAutoStart(bool autoStart);
        void SetEncodedMimeUrl(string url);
        void SetLocale(string locale);
        void ConfirmVersionUpdate();
        void WipeData();
        void ReinitializeConnections();
    }
}
