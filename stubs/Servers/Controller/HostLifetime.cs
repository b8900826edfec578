// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates), not the product. A host lifetime that leaves Ctrl+C to the process: the
// stand-in runs inside Program or a test, and those decide when it stops.
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace Stubs.Servers.Controller
{
    public class HostLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
