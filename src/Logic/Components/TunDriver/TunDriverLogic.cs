using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Shared.Base.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;
using Shared.Openssl;
using Shared.Proxy;
using Shared.Utility.Thread;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.TunDriver
{
    /// <summary>
    /// Keeps one SiteTunnel per site reported by the SiteStatusProvider. It connects tunnels on
    /// background threads with a per-tunnel backoff and publishes the device state when it changes.
    /// </summary>
    public class TunDriverLogic : IDisposable
    {
        private const int MaxPacketSize = 65539;

        private readonly ProxyTunDevice _device;
        private readonly ICertificateProvider _certificateProvider;
        private readonly SiteStatusProvider _siteStatusProvider;
        private readonly Dictionary<string, SiteTunnel> _tunnels = new Dictionary<string, SiteTunnel>();
        private LiveTunServiceContract _lastSettings;
        private volatile bool _reinitialize;
        private bool _disposed;

        public TunDriverLogic(ProxyTunDevice device, ICertificateProvider certificateProvider, SiteStatusProvider siteStatusProvider)
        {
            _device = device;
            _certificateProvider = certificateProvider;
            _siteStatusProvider = siteStatusProvider;
            TunSettings = new TunSettings(false);
        }

        public event Action<LiveTunServiceContract> OnTunDriverSettingsChanged;

        public LogicStatus Status { get; private set; }

        public TunSettings TunSettings { get; private set; }

        /// <summary>
        /// Called repeatedly. Once disposed it does nothing.
        /// </summary>
        public void Process(Time currentTime)
        {
            if (_disposed)
            {
                return;
            }

            // A device failure tears down every tunnel and the device, and publishes the new state
            // before throwing, so callers see consistent settings.
            if (_device.Failure != null)
            {
                var failure = _device.Failure;
                CloseAll();
                _device.Close();
                UpdateSettings();
                throw new TunDriverMalfunctionException(failure);
            }

            // Reopens the device on every call while it is down, including after a failure closed
            // it.
            if (!_device.IsUp)
            {
                _device.Open();
            }

            // Only a flag is set from other threads. The actual teardown happens here, on the
            // Process thread, which owns _tunnels.
            if (_reinitialize)
            {
                _reinitialize = false;
                Log.Info("Reinitializing all tunnels.");
                CloseAll();
            }

            SynchronizeTunnels();

            foreach (var tunnel in _tunnels.Values)
            {
                if (tunnel.Open)
                {
                    // A working tunnel resets the backoff, so the first retry after a drop is at once.
                    tunnel.Backoff.TimeoutBehavior = Timeout.Behavior.Inactive;
                }
                else if (!tunnel.Connecting && tunnel.Backoff.HasTimedOut(currentTime))
                {
                    // The backoff is armed before the attempt starts, so a failed attempt waits
                    // out the backoff before retrying.
                    tunnel.Backoff.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
                    // Set before the thread starts, so the next Process call cannot start a second
                    // connect for the same tunnel.
                    tunnel.Connecting = true;
                    LongThread.Run(() => Connect(tunnel), "Tunnel " + tunnel.Site.Name);
                }
            }

            // Idle only when every tunnel is open. With no tunnels, it is Idle.
            Status = _tunnels.Values.All(tunnel => tunnel.Open) ? LogicStatus.Idle : LogicStatus.Working;
            UpdateSettings();
        }

        public void ReinitializeConnections()
        {
            _reinitialize = true;
        }

        /// <summary>
        /// Calling it again does nothing. Sites are logged out before their tunnels are closed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            foreach (var tunnel in _tunnels.Values)
            {
                tunnel.Site.Logout();
            }

            CloseAll();
            _device.Close();
            TunSettings = new TunSettings(false);
        }

        /// <summary>
        /// Each site's config is its JSON serialization. Any change closes the tunnel, and the
        /// second loop recreates it in the same pass.
        /// </summary>
        private void SynchronizeTunnels()
        {
            var sites = _siteStatusProvider.Sites;
            var configs = sites.ToDictionary(site => site.Name, site => JsonConvert.SerializeObject(site));
            foreach (var tunnel in _tunnels.Values.ToList())
            {
                // Iterates a copy because Close removes the tunnel from _tunnels.
                if (!configs.TryGetValue(tunnel.Site.Name, out var config) || config != tunnel.Config)
                {
                    Log.Info($"Site '{tunnel.Site.Name}' left or changed; closing its tunnel.");
                    Close(tunnel);
                }
            }

            foreach (var site in sites)
            {
                if (!_tunnels.ContainsKey(site.Name))
                {
                    var proxySite = new VpnProxySite(site);
                    _device.AttachSite(proxySite);
                    // A recreated site gets a new SiteTunnel with fresh flags and backoff.
                    _tunnels[site.Name] = new SiteTunnel(proxySite, configs[site.Name]);
                }
            }
        }

        /// <summary>
        /// Runs on its own thread. The finally block always clears Connecting, so Process can retry
        /// after the backoff.
        /// </summary>
        private void Connect(SiteTunnel tunnel)
        {
            try
            {
                var pkcs12 = _certificateProvider.VpnCertificatePkcs12;
                var ca = _certificateProvider.CaCertificate;
                // Returns before Attempted is set, so Close will not call CloseTunnel on a tunnel
                // never tried.
                if (pkcs12 == null || ca == null)
                {
                    Log.Warn($"No VPN certificate or CA yet; site '{tunnel.Site.Name}' waits.");
                    return;
                }

                // Set before connecting, so a concurrent Close knows a tunnel may exist.
                tunnel.Attempted = true;
                if (!tunnel.Site.Connect(pkcs12, ca, _device))
                {
                    return;
                }

                // Close may have run while connecting. Under the lock, either this path closes the
                // new tunnel or Close sees Open.
                lock (tunnel)
                {
                    tunnel.Connecting = false;
                    if (tunnel.Closed)
                    {
                        tunnel.Site.CloseTunnel(false);
                        return;
                    }

                    tunnel.Open = true;
                }

                // The context is captured now, so the reader can later tell whether the site has
                // reconnected with a different one.
                var context = tunnel.Site.TunnelContext;
                LongThread.Run(() => Read(tunnel, context), "Tunnel reader " + tunnel.Site.Name);
            }
            finally
            {
                tunnel.Connecting = false;
            }
        }

        /// <summary>
        /// Reads until shim_read returns a negative value, then marks the tunnel not open so
        /// Process reconnects it after the backoff.
        /// </summary>
        private void Read(SiteTunnel tunnel, IntPtr context)
        {
            var buffer = new byte[MaxPacketSize];
            int length;
            while ((length = OpenSslWrapper.shim_read(context, buffer, buffer.Length)) >= 0)
            {
                try
                {
                    tunnel.Site.HandleControlPacket(buffer, length, true);
                }
                catch (Exception e) when (!(e is IOException))
                {
                    _device.ReportFailure($"Control packet of site '{tunnel.Site.Name}' failed: {e.Message}");
                    break;
                }
            }

            lock (tunnel)
            {
                // Skips the close if Close already ran, or if the site now holds a different
                // context, so a newer tunnel is not shut down.
                if (!tunnel.Closed && tunnel.Site.TunnelContext == context)
                {
                    Log.Warn($"Tunnel to site '{tunnel.Site.Name}' dropped.");
                    tunnel.Site.CloseTunnel();
                }

                tunnel.Open = false;
            }
        }

        private void CloseAll()
        {
            foreach (var tunnel in _tunnels.Values.ToList())
            {
                Close(tunnel);
            }
        }

        /// <summary>
        /// Removes the tunnel from _tunnels. Callers that iterate it must use a copy.
        /// </summary>
        private void Close(SiteTunnel tunnel)
        {
            lock (tunnel)
            {
                // Closed tells running connect and reader threads not to reopen or close the
                // tunnel again.
                tunnel.Closed = true;
                tunnel.Open = false;
                // A connect still running closes the tunnel itself when it sees Closed.
                if (tunnel.Attempted && !tunnel.Connecting)
                {
                    tunnel.Site.CloseTunnel();
                }
            }

            _device.DetachSite(tunnel.Site);
            _tunnels.Remove(tunnel.Site.Name);
        }

        /// <summary>
        /// TunSettings is refreshed on every call. The event fires only when the connected flag or
        /// the set of up sites changes.
        /// </summary>
        private void UpdateSettings()
        {
            TunSettings = new TunSettings(_device.IsUp);
            // Names are sorted so that dictionary order does not register as a change in
            // SequenceEqual.
            var settings = new LiveTunServiceContract
            {
                Connected = _device.IsUp,
                Sites = _tunnels.Keys.Where(_siteStatusProvider.IsSiteUp).OrderBy(name => name).ToList()
            };
            if (_lastSettings != null && _lastSettings.Connected == settings.Connected
                && _lastSettings.Sites.SequenceEqual(settings.Sites))
            {
                return;
            }

            _lastSettings = settings;
            OnTunDriverSettingsChanged?.Invoke(settings);
        }
    }
}
