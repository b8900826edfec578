using System;
using System.Collections.Generic;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.Logic
{
    public class ClientIdleLogic : IClientIdleLogic
    {
        public event Action OnTrigger;

        private readonly ActionCenter _actionCenter;
        private readonly double _timeoutSeconds;
        private readonly HashSet<IAction> _watched = new HashSet<IAction>();
        private volatile bool _activity = true;
        private Time _lastActivity;
        private bool _triggered;

        public ClientIdleLogic(ActionCenter actionCenter, int inactivityTimeoutMinutes)
        {
            _actionCenter = actionCenter;
            _timeoutSeconds = inactivityTimeoutMinutes * 60.0;
            if (_timeoutSeconds <= 0)
            {
                return;
            }

            Log.Info($"Signing out after {inactivityTimeoutMinutes} minute(s) without UI requests.");
            _actionCenter.OnReady += Touch;
            _actionCenter.OnSettingsUpdated += TouchSettings;
            _actionCenter.OnLocaleInvoked += TouchText;
            _actionCenter.OnEncodedMimeUrlInvoked += TouchText;
            _actionCenter.OnReinitializeConnections += Touch;
            _actionCenter.OnConfirmVersionUpdateInvoked += Touch;
        }

        private void Touch()
        {
            _activity = true;
            if (OnTrigger == null)
            {
                Detach();
            }
        }

        private void TouchSettings(AppSettings settings)
        {
            Touch();
        }

        private void TouchText(string text)
        {
            Touch();
        }

        public void Process(Time currentTime)
        {
            if (_timeoutSeconds <= 0 || _triggered)
            {
                return;
            }

            WatchPendingActions();
            if (_activity || _lastActivity == null)
            {
                _activity = false;
                _lastActivity = currentTime;
                return;
            }

            if ((currentTime - _lastActivity).Seconds < _timeoutSeconds)
            {
                return;
            }

            _triggered = true;
            Detach();
            OnTrigger?.Invoke();
        }

        private void WatchPendingActions()
        {
            var pending = new HashSet<IAction>(_actionCenter.GetPendingConsumerActions());
            foreach (var action in pending)
            {
                if (_watched.Add(action))
                {
                    action.OnUserInput += Touch;
                }
            }

            foreach (var action in new List<IAction>(_watched))
            {
                if (!pending.Contains(action))
                {
                    action.OnUserInput -= Touch;
                    _watched.Remove(action);
                }
            }
        }

        private void Detach()
        {
            foreach (var action in _watched)
            {
                action.OnUserInput -= Touch;
            }
            _watched.Clear();
            _actionCenter.OnReady -= Touch;
            _actionCenter.OnSettingsUpdated -= TouchSettings;
            _actionCenter.OnLocaleInvoked -= TouchText;
            _actionCenter.OnEncodedMimeUrlInvoked -= TouchText;
            _actionCenter.OnReinitializeConnections -= Touch;
            _actionCenter.OnConfirmVersionUpdateInvoked -= Touch;
        }
    }
}
