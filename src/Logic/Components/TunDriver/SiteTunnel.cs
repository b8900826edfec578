using Shared.Base.Types;
using Shared.Proxy;

namespace Shared.Client.Logic.Components.TunDriver
{
    /// <summary>
    /// Per-site state shared between Process, the connect thread and the reader thread.
    /// </summary>
    internal class SiteTunnel
    {
        public SiteTunnel(VpnProxySite site, string config)
        {
            Site = site;
            Config = config;
        }

        public VpnProxySite Site { get; }

        public string Config { get; }

        public Timeout Backoff { get; } = TimeoutSettings.CreateBackoffTimeout();

        /// <summary>
        /// The flags are volatile because the worker threads write them and Process reads them
        /// without a lock.
        /// </summary>
        public volatile bool Connecting;

        public volatile bool Open;

        public volatile bool Attempted;

        public volatile bool Closed;
    }
}
