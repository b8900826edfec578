using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Reads and writes the provider selected last, kept in the settings as JSON.
    /// </summary>
    public static class SelectedProviderSettings
    {
        /// <summary>
        /// Null when none was selected or the saved one cannot be read.
        /// </summary>
        public static IdentityProvider GetSelectedProvider(ISettingsManager settingsManager)
        {
            var json = settingsManager.SelectedProvider;
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            try
            {
                return IdentityProviderReader.Read(JObject.Parse(json));
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// A null provider clears the selection.
        /// </summary>
        public static void SetSelectedProvider(ISettingsManager settingsManager, IdentityProvider provider)
        {
            settingsManager.SelectedProvider = provider == null ? null : JsonConvert.SerializeObject(provider);
        }
    }
}
