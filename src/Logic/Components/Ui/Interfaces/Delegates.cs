using Shared.Client.App;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public delegate void DisplayNameUpdatedDelegate(string displayName);

    public delegate void EncodedMimeUrlInvokedDelegate(string url);

    public delegate void EntitlementUpdatedDelegate();

    /// <summary>
    /// The parameter order here is the reverse of IActionCenterConsumer.Logout(errorMessage,
    /// clearCredentials).
    /// </summary>
    public delegate void LogoutDelegate(bool removeCredentials, ErrorMessage errorMessage);

    public delegate void OnCleanUpStateDelegate();

    public delegate void OnConfirmVersionUpdateDelegate();

    public delegate void OnConnectionStatusDelegate(ConnectionStatus status);

    public delegate void OnLocaleInvokedDelegate(string locale);

    public delegate void OnPendingConsumerActionsUpdatedDelegate();

    public delegate void OnPendingUpdateDelegate();

    public delegate void OnReinitializeConnectionsDelegate();

    public delegate void ReadyDelegate();

    public delegate void ServiceUpdatedDelegate();

    public delegate void SettingsUpdatedDelegate(AppSettings settings);

    public delegate void ShutdownDelegate();

    public delegate void StatusMessageUpdatedDelegate(string statusMessage);

    public delegate void TunDriverSettingsChangedDelegate();

    public delegate void WipeDataDelegate();
}
