using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Openssl;
using Shared.Proxy;
using Shared.Vpn;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// VpnProxySite's control packet rules, driven with crafted packets into a ProxyTunDevice.
    /// </summary>
    public class TunnelRuleTests
    {
        private readonly ProxyTunDevice _device = new ProxyTunDevice();

        private VpnProxySite Site(string protocol = "tcp", bool ebr = false)
        {
            // Binding to port 0 lets the OS choose an unused port. Stopping the listener leaves
            // nothing answering on the gateway's port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            var site = new VpnProxySite(new VpnSite
            {
                Name = "s", Ip4 = "10.1.0.1", Routes = new List<string> { "10.0.0.0/8" }, ExcludedRoutes = new List<string>(),
                EntitlementBasedRouting = ebr,
                Gateways = new List<VpnGateway> { new VpnGateway { Id = "g", Hostname = "127.0.0.1", Port = port, Protocol = protocol } }
            });
            _device.Open();
            _device.AttachSite(site);
            site.Connect("no certificate", "no CA", _device);
            return site;
        }

        private ITextMessageCommunication UpChannel(VpnProxySite site)
        {
            // Control packet 250 with subtype 0 and an empty payload brings the site's channel up.
            // Before this, Create throws IOException.
            site.HandleControlPacket(new byte[] { 250, 0, 0, 0 }, 4, true);
            return _device.Create("s");
        }

        private static byte[] Packet(byte subtype, params byte[][] parts)
        {
            var payload = parts.SelectMany(part => part).ToArray();
            // The header is 250, the subtype, then the payload length as two big-endian bytes. For
            // example, 300 bytes gives 1, 44. Payloads must stay below 65536 bytes.
            return new byte[] { 250, subtype, (byte) (payload.Length / 256), (byte) (payload.Length % 256) }.Concat(payload).ToArray();
        }

        private static byte[] Fragment(string data, int remaining, byte subtype = 7)
        {
            // Fragment header: the inner subtype, three zero bytes, then the bytes still to come
            // as two big-endian bytes.
            return Packet(8, new byte[] { subtype, 0, 0, 0, (byte) (remaining / 256), (byte) (remaining % 256) }, Encoding.ASCII.GetBytes(data));
        }

        private static string Receive(ITextMessageCommunication channel)
        {
            var message = channel.ReceiveAsync();
            Assert.True(message.Wait(5000));
            return message.Result;
        }

        private static void Handle(VpnProxySite site, byte[] packet)
        {
            site.HandleControlPacket(packet, packet.Length, true);
        }

        [Fact]
        public void FragmentsAreReassembledAndAnOutOfOrderOneIsDropped()
        {
            var site = Site();
            var channel = UpChannel(site);

            // The first fragment announces 8 remaining bytes, and "second\"}" is exactly 8.
            Handle(site, Fragment("{\"a\":\"first-", 8));
            // This fragment's inner subtype does not match the one that was started.
            Handle(site, Fragment("second\"}", 0, subtype: 5));
            Handle(site, Fragment("{\"a\":\"first-", 8));
            Handle(site, Fragment("second\"}", 0));

            Assert.Equal("{\"a\":\"first-second\"}", Receive(channel));
            // Only the matching pair yields a message. Nothing else arrives within 200 ms.
            Assert.False(channel.ReceiveAsync().Wait(200));
        }

        [Fact]
        public void CompressedJsonRpcIsReadBackAndNotFoundWhenNotUp()
        {
            var site = Site();
            Assert.Throws<IOException>(() => _device.Create("s"));
            var channel = UpChannel(site);
            var text = "{\"jsonrpc\":\"2.0\",\"method\":\"display-message\",\"params\":{\"message\":\"" + new string('x', 300) + "\"}}";
            var packed = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
            {
                zlib.Write(Encoding.ASCII.GetBytes(text));
            }

            // The single byte 2 comes before the zlib stream of the JSON-RPC text.
            Handle(site, Packet(7, new byte[] { 2 }, packed.ToArray()));

            Assert.Equal(text, Receive(channel));
        }

        [Fact]
        public void DynamicRoutesAreAddedAndRemovedAgainstTheStaticOnes()
        {
            var site = Site(ebr: true);
            // A route entry is the family (4), the prefix length, then four address bytes.
            byte[] Route(byte a, byte b, byte prefix) => new byte[] { 4, prefix, a, b, 0, 0 };
            _device.AddSiteRoute(site.ProxySiteId, "10.0.0.0/8");

            Handle(site, Packet(5, new byte[] { 0 }, Route(10, 0, 8), Route(172, 16, 12), Route(127, 0, 8)));
            Assert.Equal(new[] { "10.0.0.0/8", "172.16.0.0/12" }, _device.GetSiteRoutes(site.ProxySiteId));

            Handle(site, Packet(5, new byte[] { 0 }, Route(192, 168, 16)));
            Assert.Equal(new[] { "10.0.0.0/8", "192.168.0.0/16" }, _device.GetSiteRoutes(site.ProxySiteId));
        }

        [Fact]
        public void DtlsIsNotAvailableAndLimitsAMessageToOneRecord()
        {
            var site = Site("dtls");

            Assert.Equal(SslErrorCode.NOT_SUPPORTED, _device.GetSiteStatus("s").SslError);
            // The fixed seed keeps the 20000-character padding the same on every run.
            var random = new System.Random(1);
            var big = string.Concat(Enumerable.Range(0, 20000).Select(_ => (char) random.Next('a', 'z')));
            // Over DTLS, a message this large is refused instead of being sent.
            Assert.False(site.SendTo("{\"pad\":\"" + big + "\"}"));
        }
    }
}
