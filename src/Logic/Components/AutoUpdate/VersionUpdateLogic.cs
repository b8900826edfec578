using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public class VersionUpdateLogic : IVersionUpdateLogic
    {
        private readonly object _lock = new object();
        private readonly ActionCenter _actionCenter;
        private readonly ISettingsManager _settingsManager;
        private readonly PlatformTools _platformTools;
        private readonly string _downloadFolder;
        private readonly int _timeoutSeconds;
        private NewClientUpdateAction _action;
        private string _updateUrl;
        private bool _busy;

        public VersionUpdateLogic(ActionCenter actionCenter, ISettingsManager settingsManager,
            PlatformTools platformTools, string dataFolder)
        {
            _actionCenter = actionCenter;
            _settingsManager = settingsManager;
            _platformTools = platformTools;
            _downloadFolder = Path.Combine(dataFolder, "updates");
            _timeoutSeconds = Math.Max(60, settingsManager.TimeoutSettings.ConnectionTimeout);
        }

        public Task Download { get; private set; }

        public void TriggerVersionUpdate(string clientUpdateUrl)
        {
            lock (_lock)
            {
                if (string.IsNullOrEmpty(clientUpdateUrl) || clientUpdateUrl == _updateUrl)
                {
                    return;
                }

                Log.Info($"Client update offered at '{clientUpdateUrl}'.");
                _updateUrl = clientUpdateUrl;
                Show(NewClientUpdateState.Available);
                _actionCenter.HasPendingVersionUpdate = true;
            }
        }

        public void ConfirmVersionUpdate()
        {
            lock (_lock)
            {
                if (_updateUrl == null || _busy)
                {
                    Log.Warn("Client update confirmed, but none is offered or one is already running.");
                    return;
                }

                _busy = true;
                Show(NewClientUpdateState.Downloading);
                var url = _updateUrl;
                Download = Task.Run(() => Update(url));
            }
        }

        private void Update(string url)
        {
            var state = NewClientUpdateState.Failed;
            try
            {
                var uri = new Uri(url);
                if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
                {
                    throw new IOException("The update URL is not an HTTP(S) address.");
                }

                Directory.CreateDirectory(_downloadFolder);
                var name = Path.GetFileName(uri.AbsolutePath);
                var path = Path.Combine(_downloadFolder, string.IsNullOrEmpty(name) ? "client-update" : name);
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(_timeoutSeconds) })
                using (var response = client.GetAsync(uri).GetAwaiter().GetResult())
                {
                    response.EnsureSuccessStatusCode();
                    using (var file = File.Create(path))
                    {
                        response.Content.CopyToAsync(file).GetAwaiter().GetResult();
                    }
                }

                Log.Info($"Client update downloaded to '{path}'.");
                lock (_lock)
                {
                    Show(NewClientUpdateState.Installing);
                }
                _settingsManager.PendingVersionUpdate = ApplicationVersion.Current().Version;
                if (_platformTools.InstallUpdate(path))
                {
                    state = NewClientUpdateState.Installing;
                    return;
                }

                _settingsManager.PendingVersionUpdate = null;
            }
            catch (Exception e) when (e is IOException || e is HttpRequestException || e is UriFormatException ||
                                      e is UnauthorizedAccessException || e is TaskCanceledException)
            {
                Log.Error($"Client update from '{url}' failed. Reason: {e.Message}");
            }
            finally
            {
                lock (_lock)
                {
                    _busy = false;
                    Show(state);
                }
            }
        }

        public void CheckPostUpgrade()
        {
            var pending = _settingsManager.PendingVersionUpdate;
            if (pending == null)
            {
                return;
            }

            var current = ApplicationVersion.Current().Version;
            lock (_lock)
            {
                if (current == pending)
                {
                    _actionCenter.HasPendingVersionUpdate = true;
                    return;
                }

                Log.Info($"Client was updated from {pending} to {current}.");
                _settingsManager.PendingVersionUpdate = null;
                _updateUrl = null;
                Show(NewClientUpdateState.Finished);
                _actionCenter.HasPendingVersionUpdate = false;
            }
        }

        private void Show(NewClientUpdateState state)
        {
            if (_action == null)
            {
                var action = new NewClientUpdateAction();
                action.OnUserInput += () =>
                {
                    lock (_lock)
                    {
                        _actionCenter.RemoveRequest(action);
                        if (_action == action)
                        {
                            _action = null;
                        }
                    }
                };
                _action = action;
            }

            _action.UpdateState = state;
            _action.UpdateLink = _updateUrl;
            _actionCenter.RequestNewInput(_action);
        }
    }
}
