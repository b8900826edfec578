using System;
using System.Collections.Generic;
using Shared.Base.Types;
using Shared.Client.Vpn;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites
{
    /// <summary>
    /// Keeps one gateway logic per entitled site and gateway and reports the resulting services.
    /// </summary>
    public class SitesLogic : IDisposable
    {
        public LogicStatus Status { get; }

        public void SynchronizeSites(List<VpnSite> sites, Time currentTime)
        {
            throw new NotImplementedException();
        }

        public List<VpnService> GetServices(bool tunnelConnected)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
