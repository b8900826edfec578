using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites
{
    /// <summary>
    /// Keeps one GatewayLogic per site that is up, keyed by site name, and drives them all on each
    /// SynchronizeSites call.
    /// </summary>
    public class SitesLogic : IDisposable
    {
        private readonly SiteStatusProvider _siteStatusProvider;
        private readonly IGatewayLogicFactory _gatewayLogicFactory;
        private readonly Dictionary<string, GatewayLogic> _gatewayLogics = new Dictionary<string, GatewayLogic>();
        private List<VpnSite> _sites = new List<VpnSite>();

        public SitesLogic(SiteStatusProvider siteStatusProvider, IGatewayLogicFactory gatewayLogicFactory)
        {
            _siteStatusProvider = siteStatusProvider;
            _gatewayLogicFactory = gatewayLogicFactory;
        }

        public LogicStatus Status { get; private set; }

        public void SynchronizeSites(List<VpnSite> sites, Time currentTime)
        {
            // Null is treated as no sites, so every existing gateway logic is dropped below.
            _sites = sites ?? new List<VpnSite>();
            // Iterates a copy of the keys because entries are removed inside the loop.
            foreach (var siteName in _gatewayLogics.Keys.ToList())
            {
                var status = _siteStatusProvider.GetSiteStatus(siteName);
                // A logic is dropped when its site is gone, is not up, or now reports a different
                // gateway, so a gateway change means dispose and recreate.
                if (_sites.All(site => site.Name != siteName) || status?.Status != TunSiteStatus.Up
                    || status.GatewayId != _gatewayLogics[siteName].GatewayName)
                {
                    Log.Info($"Site '{siteName}' went down or away; dropping its gateway logic.");
                    _gatewayLogics[siteName].Dispose();
                    _gatewayLogics.Remove(siteName);
                }
            }

            foreach (var site in _sites)
            {
                var status = _siteStatusProvider.GetSiteStatus(site.Name);
                if (status?.Status == TunSiteStatus.Up && !_gatewayLogics.ContainsKey(site.Name))
                {
                    var gatewayLogic = _gatewayLogicFactory.CreateGatewayLogic(status.ProtocolVersion, site.Name, status.GatewayId) as GatewayLogic;
                    // Nothing is stored on a null result, so creation is tried again on the next
                    // call while the site stays up.
                    if (gatewayLogic == null)
                    {
                        Log.Warn($"Gateway '{status.GatewayId}' is not entitled for site '{site.Name}'.");
                        continue;
                    }

                    _gatewayLogics[site.Name] = gatewayLogic;
                }
            }

            foreach (var gatewayLogic in _gatewayLogics.Values)
            {
                gatewayLogic.Process(currentTime);
            }

            // Busy while any gateway logic is still Working. With no logics, the status is Idle.
            Status = _gatewayLogics.Values.Any(logic => logic.Status == LogicStatus.Working) ? LogicStatus.Busy : LogicStatus.Idle;
        }

        /// <summary>
        /// Returns one entry per known site, including sites with no gateway logic, in the order of
        /// the last synchronized list.
        /// </summary>
        public List<VpnService> GetServices(bool tunnelConnected)
        {
            var services = new List<VpnService>();
            foreach (var site in _sites)
            {
                var status = _siteStatusProvider.GetSiteStatus(site.Name);
                var gateway = status?.Status == TunSiteStatus.Up && _gatewayLogics.TryGetValue(site.Name, out var logic)
                    ? logic.GatewayName
                    : null;
                // A service counts as connected only if the tunnel is connected, the site is up
                // with a gateway logic, and that gateway reports a login.
                var connected = tunnelConnected && gateway != null && _siteStatusProvider.IsGatewayLoggedIn(site.Name, gateway);
                services.Add(new VpnService(site.Name, connected, connected ? gateway : null));
            }

            return services;
        }

        public void Dispose()
        {
            foreach (var gatewayLogic in _gatewayLogics.Values)
            {
                gatewayLogic.Dispose();
            }

            _gatewayLogics.Clear();
        }
    }
}
