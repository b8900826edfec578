using Newtonsoft.Json;

namespace Shared.Base.Types
{
    public class TimeoutSettings
    {
        private const double BackoffStartSeconds = 1;
        private const double BackoffMaxSeconds = 60;

        [JsonProperty("logicTimeout")]
        public int LogicTimeout { get; set; } = 100;

        [JsonProperty("connectingStatusTimeout")]
        public int ConnectingStatusTimeout { get; set; } = 30;

        [JsonProperty("connectionTimeout")]
        public int ConnectionTimeout { get; set; } = 10;

        /// <summary>
        /// Each call returns a fresh Timeout, so backoff state is never shared. It starts at 1 s
        /// and doubles up to 60 s.
        /// </summary>
        public static Timeout CreateBackoffTimeout()
        {
            return new Timeout(BackoffStartSeconds, BackoffMaxSeconds);
        }
    }
}
