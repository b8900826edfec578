using Shared.Client.App.Interfaces;

namespace Shared.Client.App
{
    /// <summary>
    /// This host runs the service unconditionally.
    /// </summary>
    public class PlatformTools : IPlatformTools
    {
        public bool ShouldIBeRunning => true;
    }
}
