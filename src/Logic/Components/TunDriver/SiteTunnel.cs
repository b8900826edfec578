using Shared.Base.Types;
using Shared.Proxy;

namespace Shared.Client.Logic.Components.TunDriver
{
    /// <summary>
    /// One site's tunnel as TunDriverLogic drives it. The flags are written by the connect and
    /// reader threads and read on the logic thread.
    /// </summary>
    internal class SiteTunnel
    {
        public SiteTunnel(VpnProxySite site, string config)
        {
            Site = site;
            Config = config;
        }

        public VpnProxySite Site { get; }

        /// <summary>
        /// The site config the tunnel was made for, as JSON.
        /// </summary>
        public string Config { get; }

        public Timeout Backoff { get; } = TimeoutSettings.CreateBackoffTimeout();

        public volatile bool Connecting;

        public volatile bool Open;

        /// <summary>
        /// Set once a connect was tried; before that the site has no device to report to.
        /// </summary>
        public volatile bool Attempted;

        /// <summary>
        /// Set once the tunnel was taken out of use; a connect finishing later closes itself.
        /// </summary>
        public volatile bool Closed;
    }
}
