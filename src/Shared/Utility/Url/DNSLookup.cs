using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Shared.Utility.Url
{
    public static class DNSLookup
    {
        /// <summary>
        /// Blocks for up to timeoutSeconds. On timeout the lookup keeps running. Lookup errors
        /// surface wrapped in AggregateException.
        /// </summary>
        public static void Resolve(string host, int timeoutSeconds, out IPHostEntry entry)
        {
            Task<IPHostEntry> lookup = Dns.GetHostEntryAsync(host);
            if (!lookup.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                throw new SocketException((int)SocketError.TimedOut);
            }

            entry = lookup.Result;
            // An empty answer is reported the same way as an unknown host.
            if (entry.AddressList == null || entry.AddressList.Length == 0)
            {
                throw new SocketException((int)SocketError.HostNotFound);
            }
        }
    }
}
