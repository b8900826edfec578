/*
 * Exposes the service's UI commands as RPC methods whose lower-case names match the strings
 * ClientLiveSender sends. Each method logs the request, then calls the matching LiveLogic method
 * while locking on the LiveLogic instance, so commands from all connections run one at a time.
 * setLogLevel is the only method that takes no lock. The methods tagged
 * AllowOnlyOnMainConnection(true) are the ones that kill the process, shut down, exit, disconnect
 * the session, wipe data, reinitialize connections, or set the MIME URL or locale.
 */
using Newtonsoft.Json.Linq;
using Shared.Communication.JsonRpc;
using Shared.Communication.SimpleSync;
using Shared.Debug;
using System;

namespace Shared.Client.Service.AppConnection
{
    public class LiveRpc : SimpleSyncRpc
    {
        private readonly LiveLogic _logic;

        public LiveRpc(LiveLogic logic)
        {
            _logic = logic;
        }

        public void ready()
        {
            Log.Debug("received ready");
            // Locks the LiveLogic object itself, not its private _lock. RPC calls therefore wait
            // on each other, while LiveLogic's event-driven pushes use _lock and do not wait on
            // this one.
            lock (_logic)
            {
                _logic.Ready();
            }
        }

        public object getStatus()
        {
            Log.Debug("received getStatus");
            lock (_logic)
            {
                // Builds the same snapshot the pushes carry, and may assign ids to newly pending
                // tasks.
                return _logic.GetStatus();
            }
        }

        public void cancelTask(String id)
        {
            Log.Debug($"received cancelTask with id '{id}'");
            lock (_logic)
            {
                _logic.CancelTask(id);
            }
        }

        public void setTaskResult(String id, JContainer result)
        {
            Log.Debug($"received setTaskResult with id '{id}'");
            lock (_logic)
            {
                // The result arrives as raw JSON, and LiveLogic converts it to the task's contract
                // type. An unknown id throws back to the caller.
                _logic.FeedTask(id, result);
            }
        }

        public void logout(Object reason)
        {
            // A reason that is not a string, such as a JSON object or a number, becomes null
            // before it reaches LiveLogic.Logout.
            String messageToDisplay = reason as String;
            Log.Debug("received logout");
            lock (_logic)
            {
                _logic.Logout(messageToDisplay);
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void kamikaze()
        {
            Log.Debug("received kamikaze");
            lock (_logic)
            {
                _logic.Kamikaze();
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void shutdown()
        {
            Log.Info("Quit request received from UI.");
            lock (_logic)
            {
                _logic.Shutdown();
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void disconnectSession()
        {
            Log.Debug("received disconnectSession");
            lock (_logic)
            {
                _logic.DisconnectSession();
            }
        }

        public void setAutoStart(Boolean autostart)
        {
            Log.Debug("autostart");
            lock (_logic)
            {
                _logic.SetAutoStart(autostart);
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void wipeData()
        {
            Log.Debug("received wipeData");
            lock (_logic)
            {
                _logic.WipeData();
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void reinitializeConnections()
        {
            Log.Debug("Reinitialize connection");
            lock (_logic)
            {
                _logic.ReinitializeConnections();
            }
        }

        public void setLogLevel(String logLevel)
        {
            Log.Debug("loglevel: '" + logLevel + "'");
            // Parsing ignores case. A name that matches no LogLevel member leaves the current
            // level unchanged. No lock is taken because only Log.Level changes.
            if (Enum.TryParse(logLevel, true, out LogLevel enumLogLevel))
            {
                Log.Level = enumLogLevel;
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void setEncodedMimeUrl(String url)
        {
            Log.Debug("received encoded mime url: '" + url + "'");
            lock (_logic)
            {
                _logic.SetEncodedMimeUrl(url);
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void setLocale(String locale)
        {
            Log.Debug("received locale: '" + locale + "'");
            lock (_logic)
            {
                _logic.SetLocale(locale);
            }
        }

        public void confirmVersionUpdate()
        {
            Log.Debug("confirmVersionUpdate");
            lock (_logic)
            {
                _logic.ConfirmVersionUpdate();
            }
        }

        public void setControllerUrl(String controllerUrl)
        {
            Log.Debug($"received setControllerUrl '{controllerUrl}'");
            lock (_logic)
            {
                _logic.SetControllerUrl(controllerUrl);
            }
        }

        public void login(String username, String password, String providerName)
        {
            // Logs the username and provider but not the password.
            Log.Debug($"received login of '{username}' with provider '{providerName}'");
            lock (_logic)
            {
                _logic.Login(username, password, providerName);
            }
        }

        public object getAppStatus()
        {
            Log.Debug("received getAppStatus");
            lock (_logic)
            {
                return _logic.GetAppStatus();
            }
        }

        /// <summary>
        /// Same effect as shutdown, under a different wire name and log message.
        /// </summary>
        [AllowOnlyOnMainConnection(true)]
        public void exit()
        {
            Log.Info("Exit request received from service-mode client.");
            lock (_logic)
            {
                _logic.Shutdown();
            }
        }
    }
}
