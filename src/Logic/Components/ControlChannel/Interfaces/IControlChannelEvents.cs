namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Subscribers receive a DisconnectReason when the channel closes.
    /// </summary>
    public interface IControlChannelEvents
    {
        event ControlChannelClosedDelegate OnControlChannelClosed;
    }
}
