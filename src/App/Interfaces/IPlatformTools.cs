namespace Shared.Client.App.Interfaces
{
    public interface IPlatformTools
    {
        /// <summary>
        /// False when the service must not run on this host.
        /// </summary>
        bool ShouldIBeRunning { get; }
    }
}
