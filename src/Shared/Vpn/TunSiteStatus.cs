namespace Shared.Vpn
{
    /// <summary>
    /// Down: no tunnel; Connected: tunnel open; Up: gateway reported ready.
    /// </summary>
    public enum TunSiteStatus
    {
        Down,
        Connected,
        Up
    }
}
