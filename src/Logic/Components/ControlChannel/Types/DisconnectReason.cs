namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// General is the only value defined.
    /// </summary>
    public enum DisconnectReason
    {
        General
    }
}
