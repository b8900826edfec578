using System;
using System.Collections.Generic;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Vpn;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Holds the sites the user is entitled to.
    /// </summary>
    public class SiteStatusProvider : ISiteStatusProvider, IDisposable
    {
        public List<VpnSite> Sites { get; }

        public void UpdateSiteConfig()
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
