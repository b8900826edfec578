using System;
using Shared.Base.Types;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.TunDriver
{
    /// <summary>
    /// Drives the TUN driver and the tunnels to the entitled sites.
    /// </summary>
    public class TunDriverLogic : IDisposable
    {
        public event Action<LiveTunServiceContract> OnTunDriverSettingsChanged;

        public LogicStatus Status { get; }

        public TunSettings TunSettings { get; }

        public void Process(Time currentTime)
        {
            throw new NotImplementedException();
        }

        public void ReinitializeConnections()
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
