using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Proxy;
using Shared.Vpn;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Holds sites from entitlement tokens, the tunnel's per-site status and which gateways are
    /// signed in; all of it is guarded by _lock.
    /// </summary>
    public class SiteStatusProvider : ISiteStatusProvider, IDisposable
    {
        private readonly object _lock = new object();
        private readonly ITokenProvider _tokenProvider;
        private readonly ProxyTunDevice _device;
        private readonly Dictionary<string, SiteStatus> _statuses = new Dictionary<string, SiteStatus>();
        private readonly HashSet<string> _loggedInGateways = new HashSet<string>();
        private List<VpnSite> _sites = new List<VpnSite>();

        public SiteStatusProvider(ITokenProvider tokenProvider, ProxyTunDevice device)
        {
            _tokenProvider = tokenProvider;
            _device = device;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
            _device.OnSiteStatusChanged += HandleSiteStatusChanged;
        }

        public event Action OnSiteConfigChanged;

        public List<VpnSite> Sites
        {
            get
            {
                lock (_lock)
                {
                    // This class never changes a list after publishing it, only replaces it, so
                    // callers can enumerate it outside the lock.
                    return _sites;
                }
            }
        }

        public void UpdateSiteConfig()
        {
            // Built outside the lock; a null token list gives an empty site list.
            var sites = new List<VpnSite>();
            foreach (var token in _tokenProvider.AuthorizationData?.Tokens ?? new List<EntitlementToken>())
            {
                var site = token?.SiteInfo?.Site;
                // The first token per site name wins; a site without its own name takes the site
                // info's name.
                if (site == null || sites.Any(known => known.Name == (site.Name ?? token.SiteInfo.Name)))
                {
                    continue;
                }

                site.Name = site.Name ?? token.SiteInfo.Name;
                // Empty lists replace nulls so readers need no null checks; this changes the
                // token's own site object.
                site.Gateways = site.Gateways ?? new List<VpnGateway>();
                site.Routes = site.Routes ?? new List<string>();
                site.ExcludedRoutes = site.ExcludedRoutes ?? new List<string>();
                sites.Add(site);
            }

            lock (_lock)
            {
                _sites = sites;
                // Statuses of sites no longer configured are dropped; ToList lets the dictionary
                // change during the loop.
                foreach (var name in _statuses.Keys.Where(name => sites.All(site => site.Name != name)).ToList())
                {
                    _statuses.Remove(name);
                }
            }

            Log.Info($"Site config: {string.Join(", ", sites.Select(site => site.Name))}.");
            // Raised outside the lock so handlers may call back into this class.
            OnSiteConfigChanged?.Invoke();
        }

        public SiteStatus GetSiteStatus(string siteName)
        {
            lock (_lock)
            {
                return _statuses.TryGetValue(siteName, out var status) ? status : null;
            }
        }

        public bool IsSiteUp(string siteName)
        {
            return GetSiteStatus(siteName)?.Status == TunSiteStatus.Up;
        }

        public void ReportGatewayLogin(string siteName, string gatewayName, bool loggedIn)
        {
            lock (_lock)
            {
                if (loggedIn)
                {
                    // Key is site and gateway joined by a slash, e.g. "office/gw1".
                    _loggedInGateways.Add(siteName + "/" + gatewayName);
                }
                else
                {
                    _loggedInGateways.Remove(siteName + "/" + gatewayName);
                }
            }
        }

        public bool IsGatewayLoggedIn(string siteName, string gatewayName)
        {
            lock (_lock)
            {
                return _loggedInGateways.Contains(siteName + "/" + gatewayName);
            }
        }

        private void HandleEntitlementTokensUpdated(AuthorizationData authorizationData)
        {
            // A null update keeps the current sites.
            if (authorizationData != null)
            {
                UpdateSiteConfig();
            }
        }

        private void HandleSiteStatusChanged(SiteStatus status)
        {
            lock (_lock)
            {
                // Status for a site missing from the config is not kept.
                if (_sites.Any(site => site.Name == status.SiteName))
                {
                    _statuses[status.SiteName] = status;
                }

                if (status.Status == TunSiteStatus.Down)
                {
                    // The trailing slash keeps "office" going down from clearing "office2/gw1".
                    _loggedInGateways.RemoveWhere(key => key.StartsWith(status.SiteName + "/"));
                }
            }
        }

        public void Dispose()
        {
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
            _device.OnSiteStatusChanged -= HandleSiteStatusChanged;
        }
    }
}
