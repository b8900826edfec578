using Shared.Base.Types;

namespace Shared.Client.App.Interfaces
{
    public interface ISettingsManager
    {
        TimeoutSettings TimeoutSettings { get; }
        bool AutoStart { get; set; }
        bool HasUserApproval { get; set; }

        /// <summary>
        /// Null until a controller URL was saved.
        /// </summary>
        string ControllerUrl { get; set; }

        /// <summary>
        /// The selected identity provider as JSON; null when none is selected.
        /// </summary>
        string SelectedProvider { get; set; }

        /// <summary>
        /// Port of the local UI connection.
        /// </summary>
        int UiPort { get; }

        /// <summary>
        /// Null until a device id was given.
        /// </summary>
        string DeviceId { get; set; }

        /// <summary>
        /// The version that was running when a client update was handed to the installer; null
        /// when no update is pending.
        /// </summary>
        string PendingVersionUpdate { get; set; }

        void Wipe();
    }
}
