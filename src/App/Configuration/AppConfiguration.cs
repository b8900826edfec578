using System.IO;
using Shared.Client.App.Interfaces;

namespace Shared.Client.App.Configuration
{
    /// <summary>
    /// Storage and platform services of the client, rooted at one data folder.
    /// </summary>
    public class AppConfiguration
    {
        public ISettingsManager SettingsManager { get; }
        public ISecureStorage SecureStorage { get; }
        public IPlatformTools PlatformTools { get; }

        public AppConfiguration(string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            SettingsManager = new SettingsManager(Path.Combine(dataFolder, "settings.json"));
            SecureStorage = new SecureStorage(Path.Combine(dataFolder, "secure-storage.json"));
            PlatformTools = new PlatformTools();
        }
    }
}
