using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Debug;

namespace Shared.Client.App
{
    /// <summary>
    /// This host runs the service unconditionally. It has no installer: the install hand-off of a
    /// client update is a stand-in that checks the package and logs where it was left.
    /// </summary>
    public class PlatformTools : IPlatformTools
    {
        public bool ShouldIBeRunning => true;

        /// <summary>
        /// False when there is no package to install.
        /// </summary>
        public virtual bool InstallUpdate(string packagePath)
        {
            var package = new FileInfo(packagePath);
            if (!package.Exists || package.Length == 0)
            {
                Log.Error($"Client update package '{packagePath}' is missing or empty.");
                return false;
            }

            Log.Info($"No installer on this host: client update package '{packagePath}' ({package.Length} bytes) " +
                     "is left for a manual install.");
            return true;
        }
    }
}
