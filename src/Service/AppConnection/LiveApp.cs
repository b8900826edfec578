/*
 * Hosts the UI side of the service. It builds one LiveLogic and one LiveRpc that every connection
 * shares, accepts incoming text-message channels as LiveAppConnection instances, and broadcasts
 * snapshots to all of them. LiveLogic gets this object as its ILiveApp, so each consumer change
 * flows through SendUiRootModel, then Save, to every open connection. At most one connection at a
 * time is marked main, and none when limited RPC is on. The _connections list serves as the lock
 * for both the list and that flag.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Communication.SimpleSync;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Client.Service.AppConnection
{
    public class LiveApp : ILiveApp, IDisposable
    {
        private readonly LiveRpc _liveRpc;
        private readonly LiveLogic _liveLogic;
        private readonly List<SimpleSyncConnection> _connections = new List<SimpleSyncConnection>();
        private readonly bool _quitOnConnectionLost;
        private readonly bool _useLimitedRpc;
        /// <summary>
        /// True while no open connection holds the main role. It is read and written only under
        /// lock (_connections).
        /// </summary>
        private Boolean _mainConnectionAvailable = true;

        public LiveApp(IActionCenterConsumer actionCenter, Boolean quitOnConnectionLost, Boolean useLimitedRpc = false)
        {
            // LiveLogic receives this instance as its ILiveApp, so its snapshot pushes come back
            // through Save. LiveRpc then wraps that same logic for all connections.
            _liveLogic = new LiveLogic(actionCenter, this, useLimitedRpc);
            _liveRpc = new LiveRpc(_liveLogic);
            _quitOnConnectionLost = quitOnConnectionLost;
            _useLimitedRpc = useLimitedRpc;
        }

        /// <summary>
        /// With false nothing happens. Only true disposes and forgets every connection.
        /// </summary>
        public void Dispose(Boolean killConnections)
        {
            if (killConnections)
            {
                KillConnections();
            }
        }

        /// <summary>
        /// Disposes each connection and empties the list under the list lock. If a connection's
        /// thread finishes after this, its Remove finds nothing, while its main-slot reset still
        /// runs.
        /// </summary>
        private void KillConnections()
        {
            lock (_connections)
            {
                foreach (var connection in _connections)
                {
                    connection.Dispose();
                }

                _connections.Clear();
            }
        }

        public void Dispose()
        {
            KillConnections();
        }

        /// <summary>
        /// Uses the shared LiveRpc, so every connection started here dispatches into the same
        /// LiveLogic.
        /// </summary>
        public IDisposable StartServiceConnection(Base.Stream.Interfaces.ITextMessageCommunication websocketServerConnection)
        {
            return StartServiceConnectionEx(_liveRpc, websocketServerConnection);
        }

        public IDisposable StartServiceConnectionEx(LiveRpc rpc, Base.Stream.Interfaces.ITextMessageCommunication websocketServerConnection)
        {
            Boolean isMainConnection;
            lock (_connections)
            {
                // Tests and claims the main slot inside one lock, so two connections arriving
                // together cannot both become main. For example, the first connection becomes main
                // and the second does not; once the first disconnects, the next new connection
                // becomes main. With limited RPC, no connection is ever main.
                isMainConnection = !_useLimitedRpc && _mainConnectionAvailable;
                if (isMainConnection)
                {
                    _mainConnectionAvailable = false;
                }
            }

            Log.Debug($@"New incoming connection is main? '{isMainConnection}'");

            var liveConnection = new LiveAppConnection(rpc, websocketServerConnection, isMainConnection);
            lock (_connections)
            {
                // From here on, Save includes this connection.
                _connections.Add(liveConnection);
            }

            // The code after Start is the teardown. When Start returns, it removes the connection.
            // For the main one, it also reopens the main slot and, if quitOnConnectionLost is set,
            // shuts the logic down.
            LongThread.Run(() => {
                Log.Debug("UI connection has started");
                liveConnection.Start();

                Log.Info("UI connection has disconnected.");

                lock (_connections)
                {
                    _connections.Remove(liveConnection);
                    if (liveConnection.IsMainConnection)
                    {
                        Log.Debug("Removing main connection");
                        _mainConnectionAvailable = true;

                        if (_quitOnConnectionLost)
                        {
                            Log.Info("Shutting down the service because the UI connection is lost.");
                            _liveLogic.Shutdown();
                        }
                    }
                }
            }, "Live App Connection");

            Log.Info("UI has connected to service.");

            // Returned without waiting for the thread, so the caller can dispose the connection to
            // close it.
            return liveConnection;
        }

        /// <summary>
        /// Holds the list lock while broadcasting, so no connection is added or removed mid-loop.
        /// The second Save argument is always an empty string here.
        /// </summary>
        public void Save(object data)
        {
            Log.Debug($"Sending {data}");
            lock (_connections)
            {
                foreach (var connection in _connections)
                    connection.Save(data, "");
            }
        }
    }
}
