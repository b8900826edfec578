using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Openssl;
using Shared.Vpn;

namespace Shared.Proxy
{
    /// <summary>
    /// Tracks attached sites by name, their latest status, routes by site id, and open text
    /// channels. All maps are guarded by _lock, while events and channel work run outside it.
    /// </summary>
    public class ProxyTunDevice : ITextMessageCommunicationFactory
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, VpnProxySite> _sites = new Dictionary<string, VpnProxySite>();
        private readonly Dictionary<string, SiteStatus> _statuses = new Dictionary<string, SiteStatus>();
        private readonly Dictionary<string, List<TunnelTextChannel>> _channels = new Dictionary<string, List<TunnelTextChannel>>();
        private readonly Dictionary<long, List<string>> _routes = new Dictionary<long, List<string>>();
        private long _lastSiteId;

        public event Action<SiteStatus> OnSiteStatusChanged;

        public bool IsUp { get; private set; }

        /// <summary>
        /// Cleared by Open and kept after Close until the next Open.
        /// </summary>
        public string Failure { get; private set; }

        public void Open()
        {
            Failure = null;
            IsUp = true;
            Log.Info("Tunnel device is up.");
        }

        public void Close()
        {
            IsUp = false;
            Log.Info("Tunnel device is down.");
        }

        public void ReportFailure(string reason)
        {
            Log.Error("Tunnel device failed: " + reason);
            Failure = reason;
        }

        public void AttachSite(VpnProxySite site)
        {
            lock (_lock)
            {
                // Ids start at 1 and are never reused, even when a site is attached again.
                site.ProxySiteId = ++_lastSiteId;
                // A site with the same name replaces the earlier one.
                _sites[site.Name] = site;
            }
        }

        public void DetachSite(VpnProxySite site)
        {
            lock (_lock)
            {
                // Only the instance currently attached is removed, so detaching a replaced site
                // leaves its successor's entry and status.
                if (_sites.TryGetValue(site.Name, out var current) && current == site)
                {
                    _sites.Remove(site.Name);
                    _statuses.Remove(site.Name);
                }

                // Routes are keyed by id, so this instance's routes are removed either way.
                _routes.Remove(site.ProxySiteId);
            }

            // Runs outside the lock, because each Close calls back into RemoveChannel.
            CloseChannels(site.Name);
        }

        public SiteStatus GetSiteStatus(string siteName)
        {
            lock (_lock)
            {
                return _statuses.TryGetValue(siteName, out var status) ? status : null;
            }
        }

        public List<string> GetSiteRoutes(long proxySiteId)
        {
            lock (_lock)
            {
                // Returns a copy, so callers may change it without affecting the stored routes.
                return _routes.TryGetValue(proxySiteId, out var routes) ? routes.ToList() : new List<string>();
            }
        }

        public void SetSiteStatus(string siteName, string gatewayId, string host, string ip, TunSiteStatus status, SslErrorCode sslError, int protocolVersion)
        {
            var siteStatus = new SiteStatus(siteName, gatewayId, host, ip, status, sslError, protocolVersion);
            lock (_lock)
            {
                // A status for a site that is not attached is dropped, with no log and no event.
                if (!_sites.ContainsKey(siteName))
                {
                    return;
                }

                _statuses[siteName] = siteStatus;
            }

            Log.Info($"Site '{siteName}' is {status} (gateway '{gatewayId}', {sslError}, protocol {protocolVersion}).");
            if (status != TunSiteStatus.Up)
            {
                // A channel lives only as long as the gateway session it was opened on.
                CloseChannels(siteName);
            }

            // Raised after the lock is released, so handlers may call back into this device.
            OnSiteStatusChanged?.Invoke(siteStatus);
        }

        public void SendTo(string siteName, string message)
        {
            List<TunnelTextChannel> channels;
            lock (_lock)
            {
                // The snapshot is taken under the lock, and delivery runs on the copy.
                channels = _channels.TryGetValue(siteName, out var open) ? open.ToList() : new List<TunnelTextChannel>();
            }

            // Not an error: with no channel open, the message is only logged at debug level.
            if (channels.Count == 0)
            {
                Log.Debug($"No control channel for site '{siteName}', message dropped.");
            }

            foreach (var channel in channels)
            {
                channel.Deliver(message);
            }
        }

        public void AddSiteRoute(long proxySiteId, string route)
        {
            lock (_lock)
            {
                if (!_routes.TryGetValue(proxySiteId, out var routes))
                {
                    _routes[proxySiteId] = routes = new List<string>();
                }

                // Duplicate routes are ignored, so each route appears once per site.
                if (!routes.Contains(route))
                {
                    routes.Add(route);
                }
            }

            // Logged even when the route was already present.
            Log.Info($"Route {route} added for site {proxySiteId}.");
        }

        public void RemoveSiteRoute(long proxySiteId, string route)
        {
            lock (_lock)
            {
                if (_routes.TryGetValue(proxySiteId, out var routes))
                {
                    routes.Remove(route);
                }
            }

            // Logged even when nothing was removed.
            Log.Info($"Route {route} removed for site {proxySiteId}.");
        }

        /// <summary>
        /// Throws IOException unless the site is attached and its latest status is Up.
        /// </summary>
        public ITextMessageCommunication Create(string siteName)
        {
            lock (_lock)
            {
                if (!_sites.TryGetValue(siteName, out var site)
                    || !_statuses.TryGetValue(siteName, out var status) || status.Status != TunSiteStatus.Up)
                {
                    throw new IOException($"The tunnel to site '{siteName}' is not up.");
                }

                var channel = new TunnelTextChannel(site, RemoveChannel);
                if (!_channels.TryGetValue(siteName, out var channels))
                {
                    _channels[siteName] = channels = new List<TunnelTextChannel>();
                }

                channels.Add(channel);
                return channel;
            }
        }

        private void RemoveChannel(TunnelTextChannel channel)
        {
            lock (_lock)
            {
                if (_channels.TryGetValue(channel.SiteName, out var channels))
                {
                    channels.Remove(channel);
                }
            }
        }

        private void CloseChannels(string siteName)
        {
            List<TunnelTextChannel> channels;
            lock (_lock)
            {
                // Copied because channel.Close removes the channel from the stored list while it
                // is being iterated.
                channels = _channels.TryGetValue(siteName, out var open) ? open.ToList() : new List<TunnelTextChannel>();
            }

            foreach (var channel in channels)
            {
                channel.Close();
            }
        }
    }
}
