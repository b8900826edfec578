namespace Shared.Base.Types
{
    /// <summary>
    /// A duration in seconds. It is negative when an earlier Time has a later one subtracted from
    /// it.
    /// </summary>
    public struct TimePassed
    {
        public double Seconds { get; }

        public TimePassed(double seconds)
        {
            Seconds = seconds;
        }

        /// <summary>
        /// The conversion is explicit, so whole seconds convert only on request; (TimePassed)5 is 5
        /// s.
        /// </summary>
        public static explicit operator TimePassed(int seconds)
        {
            return new TimePassed(seconds);
        }

        public static TimePassed operator +(TimePassed left, TimePassed right)
        {
            return new TimePassed(left.Seconds + right.Seconds);
        }

        public override string ToString()
        {
            return Seconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " s";
        }
    }
}
