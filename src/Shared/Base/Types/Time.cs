using System;
using System.Diagnostics;

namespace Shared.Base.Types
{
    public class Time : IComparable<Time>
    {
        /// <summary>
        /// Starts when the type is initialized, so "since start" means since Time was first used.
        /// </summary>
        private static readonly Stopwatch SinceStart = Stopwatch.StartNew();

        public double Seconds { get; }

        public Time(double seconds)
        {
            Seconds = seconds;
        }

        public static Time FromSeconds(double seconds)
        {
            return new Time(seconds);
        }

        public static Time GetTimeInSecondsSinceStart()
        {
            return new Time(SinceStart.Elapsed.TotalSeconds);
        }

        public int CompareTo(Time other)
        {
            // Any Time sorts after null.
            return other == null ? 1 : Seconds.CompareTo(other.Seconds);
        }

        public static Time operator +(Time time, TimePassed passed)
        {
            return new Time(time.Seconds + passed.Seconds);
        }

        public static TimePassed operator -(Time later, Time earlier)
        {
            return new TimePassed(later.Seconds - earlier.Seconds);
        }

        /// <summary>
        /// Unlike CompareTo, the comparison operators read both operands, so a null operand throws.
        /// </summary>
        public static bool operator <(Time left, Time right)
        {
            return left.Seconds < right.Seconds;
        }

        public static bool operator >(Time left, Time right)
        {
            return left.Seconds > right.Seconds;
        }

        public static bool operator <=(Time left, Time right)
        {
            return left.Seconds <= right.Seconds;
        }

        public static bool operator >=(Time left, Time right)
        {
            return left.Seconds >= right.Seconds;
        }

        public override string ToString()
        {
            // Uses the invariant culture with up to three decimals. For example, 1.5 prints as
            // "1.5 s" and 2 prints as "2 s".
            return Seconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " s";
        }
    }
}
