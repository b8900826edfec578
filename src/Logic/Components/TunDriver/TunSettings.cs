namespace Shared.Client.Logic.Components.TunDriver
{
    /// <summary>
    /// State of the TUN driver as last reported.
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
