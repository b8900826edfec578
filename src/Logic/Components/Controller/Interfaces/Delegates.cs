namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    /// <summary>
    /// This delegate carries no value. FipsEnabledConfigUpdated below passes the new flag.
    /// </summary>
    public delegate void DnsSettingsChanged();

    public delegate void FipsEnabledConfigUpdated(bool fipsEnabled);
}
