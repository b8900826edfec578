using Newtonsoft.Json;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;

namespace Shared.Client.App
{
    /// <summary>
    /// The client settings, kept in a JSON file and written on each change.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SettingsManager : ISettingsManager
    {
        public const int DefaultUiPort = 29100;

        private readonly object _lock = new object();
        private readonly string _path;

        [JsonProperty("autoStart")]
        private bool _autoStart;
        [JsonProperty("hasUserApproval")]
        private bool _hasUserApproval;
        [JsonProperty("controllerUrl")]
        private string _controllerUrl;
        [JsonProperty("selectedProvider")]
        private string _selectedProvider;
        [JsonProperty("deviceId")]
        private string _deviceId;
        [JsonProperty("pendingVersionUpdate")]
        private string _pendingVersionUpdate;
        [JsonProperty("uiPort")]
        private int _uiPort = DefaultUiPort;
        [JsonProperty("timeouts", ObjectCreationHandling = ObjectCreationHandling.Replace)]
        private TimeoutSettings _timeoutSettings = new TimeoutSettings();

        public SettingsManager(string path)
        {
            _path = path;
            JsonFile.Load(path, this);
        }

        public TimeoutSettings TimeoutSettings => _timeoutSettings;
        public int UiPort => _uiPort;

        public bool AutoStart
        {
            get => _autoStart;
            set => Change(() => _autoStart = value);
        }

        public bool HasUserApproval
        {
            get => _hasUserApproval;
            set => Change(() => _hasUserApproval = value);
        }

        public string ControllerUrl
        {
            get => _controllerUrl;
            set => Change(() => _controllerUrl = value);
        }

        public string SelectedProvider
        {
            get => _selectedProvider;
            set => Change(() => _selectedProvider = value);
        }

        public string DeviceId
        {
            get => _deviceId;
            set => Change(() => _deviceId = value);
        }

        public string PendingVersionUpdate
        {
            get => _pendingVersionUpdate;
            set => Change(() => _pendingVersionUpdate = value);
        }

        /// <summary>
        /// Back to the defaults; the file is removed.
        /// </summary>
        public void Wipe()
        {
            lock (_lock)
            {
                _autoStart = _hasUserApproval = false;
                _controllerUrl = _selectedProvider = _deviceId = _pendingVersionUpdate = null;
                _uiPort = DefaultUiPort;
                _timeoutSettings = new TimeoutSettings();
                JsonFile.Delete(_path);
            }
        }

        private void Change(System.Action change)
        {
            lock (_lock)
            {
                change();
                JsonFile.Save(_path, this);
            }
        }
    }
}
