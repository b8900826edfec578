namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Overall connection state reported to consumers.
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
