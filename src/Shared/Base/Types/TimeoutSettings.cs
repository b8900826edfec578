using Newtonsoft.Json;

namespace Shared.Base.Types
{
    public class TimeoutSettings
    {
        private const double BackoffStartSeconds = 1;
        private const double BackoffMaxSeconds = 60;

        /// <summary>
        /// Sleep of the logic loop between two ticks, in milliseconds.
        /// </summary>
        [JsonProperty("logicTimeout")]
        public int LogicTimeout { get; set; } = 100;

        /// <summary>
        /// How long the client may stay in connecting status, in seconds.
        /// </summary>
        [JsonProperty("connectingStatusTimeout")]
        public int ConnectingStatusTimeout { get; set; } = 30;

        /// <summary>
        /// Connection timeout towards controller and gateways, in seconds.
        /// </summary>
        [JsonProperty("connectionTimeout")]
        public int ConnectionTimeout { get; set; } = 10;

        /// <summary>
        /// A timeout whose wait starts at 1 s and doubles on each activation up to 60 s.
        /// </summary>
        public static Timeout CreateBackoffTimeout()
        {
            return new Timeout(BackoffStartSeconds, BackoffMaxSeconds);
        }
    }
}
