using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Vpn;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// The logic side sets state here and receives the consumer's commands as events.
    /// </summary>
    public interface IActionCenterProvider
    {
        event ShutdownDelegate OnShutdown;
        event LogoutDelegate OnLogout;
        event ReadyDelegate OnReady;
        event WipeDataDelegate OnWipeData;
        event SettingsUpdatedDelegate OnSettingsUpdated;
        event EncodedMimeUrlInvokedDelegate OnEncodedMimeUrlInvoked;
        event OnLocaleInvokedDelegate OnLocaleInvoked;
        event OnReinitializeConnectionsDelegate OnReinitializeConnections;
        event OnConfirmVersionUpdateDelegate OnConfirmVersionUpdateInvoked;
        event OnCleanUpStateDelegate OnCleanUpState;

        AppSettings AppSettings { get; set; }
        string DisplayName { get; set; }
        bool DeviceRingfence { get; set; }
        List<RingfenceRuleContract> RingfenceRules { get; set; }
        List<LiveEntitlementsInfo> Entitlements { get; set; }
        List<VpnService> Services { get; set; }
        ConnectionStatus ConnectionStatus { get; set; }
        bool ShouldNotifyConsumer { get; set; }
        LiveTunServiceContract TunServiceSettings { get; set; }

        void CleanUp();
        void SendCurrentState();
        void RequestNewInput(IAction action);
        /// <summary>
        /// By default, removal is not silent.
        /// </summary>
        void RemoveRequest(IAction action, bool silent = false);
        void RemoveRequestWithType(string actionType);
    }
}
