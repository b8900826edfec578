using System;
using Shared.Base.Stream;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Service.AppConnection;
using Shared.Debug;

namespace Shared.Client.Service
{
    /// <summary>
    /// The composed service: the logic, the UI connections and their WebSocket listener. Run
    /// drives the logic until a UI (or Ctrl+C) asks to shut down.
    /// </summary>
    public class RunningService : IDisposable
    {
        private readonly WebSocketTextMessageServer _listener;
        private bool _disposed;

        public RunningService(BusinessLogic businessLogic, LiveApp liveApp, ActionCenter actionCenter,
            WebSocketTextMessageServer listener)
        {
            BusinessLogic = businessLogic;
            LiveApp = liveApp;
            ActionCenter = actionCenter;
            _listener = listener;
        }

        public BusinessLogic BusinessLogic { get; }

        public LiveApp LiveApp { get; }

        public ActionCenter ActionCenter { get; }

        /// <summary>
        /// ws://127.0.0.1:&lt;port&gt;/ where UIs connect.
        /// </summary>
        public Uri Url => _listener.Url;

        /// <summary>
        /// Blocks until shutdown is requested.
        /// </summary>
        public void Run()
        {
            BusinessLogic.Start();
        }

        /// <summary>
        /// Asks the logic loop to end; Run then returns.
        /// </summary>
        public void Shutdown()
        {
            ActionCenter.Shutdown();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Log.Info("Service is stopping.");
            BusinessLogic.Dispose();
            LiveApp.Dispose();
            _listener.Dispose();
        }
    }
}
