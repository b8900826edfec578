using System;

namespace Shared.Base.Types
{
    /// <summary>
    /// A deadline with doubling backoff. Each activation waits twice as long as the one before, up
    /// to the maximum.
    /// </summary>
    public class Timeout
    {
        public enum Behavior
        {
            Inactive,
            Normal
        }

        private readonly double _initialWaitSeconds;
        private readonly double _maxWaitSeconds;
        private double _nextWaitSeconds;
        private Behavior _behavior = Behavior.Inactive;
        private Time _deadline;

        public Timeout(double waitSeconds)
            : this(waitSeconds, waitSeconds)
        {
        }

        public Timeout(double initialWaitSeconds, double maxWaitSeconds)
        {
            _initialWaitSeconds = initialWaitSeconds;
            // Clamped so the maximum is never below the initial wait.
            _maxWaitSeconds = Math.Max(initialWaitSeconds, maxWaitSeconds);
            _nextWaitSeconds = initialWaitSeconds;
        }

        public Behavior TimeoutBehavior
        {
            get
            {
                return _behavior;
            }
            set
            {
                _behavior = value;
                if (value == Behavior.Inactive)
                {
                    // Going inactive restarts the backoff at the initial wait.
                    _nextWaitSeconds = _initialWaitSeconds;
                }
            }
        }

        public void ActivateTimeout(Time currentTime, Behavior behavior)
        {
            TimeoutBehavior = behavior;
            if (behavior == Behavior.Inactive)
            {
                return;
            }

            _deadline = currentTime + new TimePassed(_nextWaitSeconds);
            // With 1 and 60, successive waits are 1, 2, 4, 8, 16, 32, 60, 60 seconds.
            _nextWaitSeconds = Math.Min(_nextWaitSeconds * 2, _maxWaitSeconds);
        }

        public bool HasTimedOut(Time currentTime)
        {
            if (_behavior == Behavior.Inactive || _deadline == null)
            {
                // A timeout that is inactive or was never armed counts as already expired.
                return true;
            }

            return currentTime >= _deadline;
        }

        public void AddTimeoutBuffer(TimePassed buffer)
        {
            // Extends only an armed deadline. Before the first activation, this does nothing.
            if (_deadline != null)
            {
                _deadline = _deadline + buffer;
            }
        }
    }
}
