using Shared.Base.Types;
using Xunit;

namespace Security.Tests
{
    public class TimeoutTests
    {
        [Fact]
        public void BackoffWaitDoublesUpToItsCapAndResetsWhenInactive()
        {
            // The expected waits start at 1, double up to 32, then stay at the 60 cap.
            var timeout = TimeoutSettings.CreateBackoffTimeout();
            var now = 0.0;
            var waits = new System.Collections.Generic.List<double>();
            for (var i = 0; i < 8; i++)
            {
                timeout.ActivateTimeout(new Time(now), Timeout.Behavior.Normal);
                var wait = 0.0;
                // Polling in half-second steps finds the first time the timeout reports expiry.
                while (!timeout.HasTimedOut(new Time(now + wait)))
                {
                    wait += 0.5;
                }

                waits.Add(wait);
                // Each new activation starts at the moment the previous one timed out.
                now += wait;
            }

            Assert.Equal(new[] { 1.0, 2, 4, 8, 16, 32, 60, 60 }, waits);

            timeout.TimeoutBehavior = Timeout.Behavior.Inactive;
            // An inactive timeout always counts as timed out.
            Assert.True(timeout.HasTimedOut(new Time(now)));
            // After being inactive, reactivation starts again from the first wait of 1.
            timeout.ActivateTimeout(new Time(now), Timeout.Behavior.Normal);
            Assert.False(timeout.HasTimedOut(new Time(now + 0.5)));
            Assert.True(timeout.HasTimedOut(new Time(now + 1)));
        }

        [Fact]
        public void ABufferMovesTheDeadline()
        {
            var timeout = new Timeout(10);
            timeout.ActivateTimeout(new Time(0), Timeout.Behavior.Normal);

            // A 5-unit buffer moves the deadline from 10 to 15.
            timeout.AddTimeoutBuffer((TimePassed) 5);

            Assert.False(timeout.HasTimedOut(new Time(14)));
            Assert.True(timeout.HasTimedOut(new Time(15)));
        }
    }
}
