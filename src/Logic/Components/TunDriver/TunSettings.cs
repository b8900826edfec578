namespace Shared.Client.Logic.Components.TunDriver
{
    /// <summary>
    /// Immutable snapshot. TunDriverLogic replaces it rather than mutating it.
    /// </summary>
    public class TunSettings
    {
        public TunSettings(bool connected)
        {
            Connected = connected;
        }

        public bool Connected { get; }
    }
}
