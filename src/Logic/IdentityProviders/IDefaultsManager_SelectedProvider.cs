using System;
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Reads and writes the provider selected last, kept in the settings.
    /// </summary>
    public static class IDefaultsManager_SelectedProvider
    {
        public static IdentityProvider GetSelectedProvider(ISettingsManager settingsManager)
        {
            throw new NotImplementedException();
        }

        public static void SetSelectedProvider(ISettingsManager settingsManager, IdentityProvider provider)
        {
            throw new NotImplementedException();
        }
    }
}
