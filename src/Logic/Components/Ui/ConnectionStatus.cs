namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Sent to the UI as the lower-cased member name, so renaming a member changes the UI protocol.
    /// </summary>
    public enum ConnectionStatus
    {
        Idle,
        Connecting,
        Connected,
        PartiallyConnected,
        NoneConnected,
        Disconnecting,
        Disconnected
    }
}
