namespace Shared.Vpn
{
    /// <summary>
    /// Only Up allows channels to be created, and any other status closes open channels.
    /// </summary>
    public enum TunSiteStatus
    {
        Down,
        Connected,
        Up
    }
}
