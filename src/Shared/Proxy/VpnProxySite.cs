using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Text;
using Shared.Utility.Url;
using Shared.Vpn;
using System.Net.NetworkInformation;
using Shared.Debug;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;
using Shared.Client.Spa;
using Shared.Openssl;

namespace Shared.Proxy
{
    [DataContract]
    public class VpnProxySite
    {
        private const int CTRL_MSG_HDR_SIZE = 4;
		private const int CTRL_COMPRESSION_HDR_SIZE = 1;
		private const int CTRL_FRAGMENT_HDR_SIZE = 6;
		private const int TLS_RECORD_SIZE = 16384;
		private const int MAX_FRAGMENT_DATA_LEN = 65529;
		private const int MAX_PACKET_SIZE = 65539;

		private const byte VpnTypeCtrl = 250;
		private const byte VpnSubTypeReady = 0;
		private const byte VpnSubTypeStatistics = 1;
		private const byte VpnSubTypePing = 2;
		private const byte VpnSubTypePong = 3;
		private const byte VpnSubTypeRulesInPlace = 4;
		private const byte VpnSubTypeRoutes = 5;
		private const byte VpnSubTypeIpStates = 6;
		private const byte VpnSubTypeJsonRpc = 7;
		private const byte VpnSubTypeFragment = 8;
        private const byte VpnSubTypeAppHealth = 9;

		private const byte Uncompressed = 0;
		private const byte ZlibCompression = 2;

		private const byte IpRouteInet4 = 4;
		private const byte IpRouteInet6 = 6;

        private VpnGateway _currentVpnGateway;
        private string _currentHost;
        private string _currentIP;
        private bool _tunnelRulesReady = false;
        private int _protocolVersion = 0;

        private ProxyTunDevice _tun;

        private IntPtr _tunnelCtx = IntPtr.Zero;

        public IntPtr TunnelContext => _tunnelCtx;
        private byte[] fragmentPacket;
        private uint fragmentPacketPos = 0;
        private uint fragmentTotalLength = 0;
        private byte fragmentSubtype = 0;
        private byte fragmentCompression = 0;

        private List<string> _dynamicRoutes = new List<string>();

        [DataMember]
        public string Name { get; }

        [DataMember(EmitDefaultValue = false)]
        public string Ip4 { get; }

        [DataMember(EmitDefaultValue = false)]
        public string Ip6 { get; }

        [DataMember]
        public List<string> Routes { get; }

        [DataMember]
        public List<VpnGateway> Gateways { get; }

        [DataMember]
        public List<string> ExcludedRoutes { get; }

        [DataMember]
        public SpaConfigWithMode SpaConfig { get; }

        [DataMember]
        public bool EntitlementBasedRouting { get; }

        [DataMember]
        public long ProxySiteId { get; set; }
        public List<string> DynamicRoutes => _dynamicRoutes;

        string entitlementToken = null;
        string claimsToken = null;
        string untrustedClaimsToken = null;
        int tokenVersion = 0;

        public VpnProxySite(VpnSite site)
        {
            Name = site.Name;
            Ip4 = site.Ip4;
            Ip6 = site.Ip6;
            Routes = site.Routes;
            Gateways = site.Gateways;
            ExcludedRoutes = site.ExcludedRoutes;
            SpaConfig = site.SpaConfigWithMode;
            EntitlementBasedRouting = site.EntitlementBasedRouting;
            _tunnelRulesReady = false;
        }

        /// <summary>
        /// Returns host unchanged if it is already an IP literal. Otherwise it returns one of its
        /// DNS addresses picked at random, or an empty string when the lookup fails.
        /// </summary>
        private string Lookup(string host)
        {
            string ip;

            if (IPAddress.TryParse(host, out _))
            {
                ip = host;
            }
            else
            {
                try
                {
                    DNSLookup.Resolve(host, 10, out IPHostEntry dnsEntry);

                    Random r = new Random();
                    ip = dnsEntry.AddressList[r.Next(0, dnsEntry.AddressList.Count())].ToString();
                }
                catch (SocketException e)
                {
                    OpenSslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
                    ip = "";
                }
                catch (AggregateException e)
                {
                    // Handle rethrows any inner exception that is not a SocketException, so only
                    // socket failures end up as an empty result.
                    e.Handle((x) =>
                    {
                        if (x is SocketException)
                        { 
                            OpenSslWrapper.shim_log_device($"lookup of {host} failed: {x.Message}");
                            return true; 
                        }

                        return false; 
                    });
                    ip = "";
                }
                catch (IOException e)
                {
                    OpenSslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
                    ip = "";
                }
            }

            return ip;
        }

        /// <summary>
        /// Remembers tokens from outgoing login and update-tokens calls. A token missing from the
        /// params keeps its earlier value. Parse errors are only logged, so a message that is not
        /// JSON is still sent.
        /// </summary>
        private void UpdateCachedTokens(String msg)
        {
            try
            {
                dynamic json = JsonConvert.DeserializeObject(msg);
                string method = json["method"];
                Log.Debug("UpdateCachedTokens: method: " + method);

                // only interested in login or update-tokens for now
                if (method != "login" && method != "update-tokens")
                    return;

                dynamic pars = json["params"];

                entitlementToken = (string)pars["entitlementToken"] ?? entitlementToken;
                claimsToken = (string)pars["claimsToken"] ?? claimsToken;
                untrustedClaimsToken = (string)pars["untrustedClaimsToken"] ?? untrustedClaimsToken;
                if (pars["version"] != null)
                {
                    tokenVersion = (int)pars["version"];
                }
                Log.Debug("UpdateCachedTokens: updated");
            }
            catch(Exception e)
            {
                Log.Debug("UpdateCachedTokens, got exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Replays the cached tokens as one login call. It is sent with cache false so that it does
        /// not cache itself. The cache is cleared afterwards, even when there was nothing to send.
        /// </summary>
        private void ResendCachedTokens()
        {
            Log.Debug("ResendCachedTokens");
            var parameters = new JObject();
            if (entitlementToken != null)
            {
                parameters.Add("entitlementToken", entitlementToken);
            }
            if (claimsToken != null)
            {
                parameters.Add("claimsToken", claimsToken);
            }
            if (untrustedClaimsToken != null)
            {
                parameters.Add("untrustedClaimsToken", untrustedClaimsToken);
            }
            if (parameters.Count > 0)
            {
                if (tokenVersion > 0)
                {
                    parameters.Add("version", tokenVersion);
                }

                var login = new JObject();
                login.Add("jsonrpc", "2.0");
                login.Add("method", "login");
                login.Add("params", parameters);
                login.Add("id", 13377331);
                SendTo(login.ToString(), false);
            }

            ResetCachedTokens();
        }

        private void ResetCachedTokens()
        {
            entitlementToken = null;
            claimsToken = null;
            untrustedClaimsToken = null;
            tokenVersion = 0;
        }

        /// <summary>
        /// Tries the gateways from highest to lowest weight and keeps the first that connects. If
        /// all fail, the site is reported Down with the last SSL error seen.
        /// </summary>
        public bool Connect(string p12, string ca, ProxyTunDevice tun)
        {
            _tun = tun;
            SslErrorCode lastSslErrors = SslErrorCode.NO_ERROR;
            OpenSslError error;
            foreach (var gateway in Gateways.OrderByDescending(gw => gw.Weight))
            {
                Debug.Log.Info($"Trying to connect with Gateway: {gateway.Hostname} - {gateway.Ip} - Weight: {gateway.Weight} - Site: '{Name}'");
                _currentVpnGateway = gateway;
                _currentIP = Lookup(_currentVpnGateway.Hostname);
                // The host name is passed on only when it differs from the address, so an IP
                // literal gateway gets an empty host.
                _currentHost = _currentIP != _currentVpnGateway.Hostname ? _currentVpnGateway.Hostname : "";

                Debug.Log.Info($"Connecting to {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}.");
                _tunnelCtx = OpenSslWrapper.shim_connect(
                    _currentHost,
                    _currentIP,
                    _currentVpnGateway.Port,
                    30,
                    true,
                    _currentVpnGateway.Protocol.Equals("dtls"),
                    p12,
                    ca,
                    SpaConfig?.Mode.ToLower(),
                    SpaConfig?.Name,
                    SpaConfig?.Key,
                    Utility.Version.ApplicationVersion.Current().Version,
                    out error);

                if (_tunnelCtx == IntPtr.Zero)
                {
                    Debug.Log.Info($"Connection to {_currentHost} failed with {error.error_code}.");
                    lastSslErrors = error.error_code;
                }
                else
                {
                    _protocolVersion = OpenSslWrapper.shim_get_protocol_version(_tunnelCtx);
                    // Tokens are resent right after the tunnel opens, before Connected is
                    // reported, so the new session is logged in again.
                    ResendCachedTokens();
                    _tun.SetSiteStatus(
                        Name,
                        _currentVpnGateway.Id,
                        _currentHost,
                        _currentIP,
                        TunSiteStatus.Connected,
                        SslErrorCode.NO_ERROR,
                        _protocolVersion);
                    return true;
                }
            }

            _tun.SetSiteStatus(
                Name,
                null,
                null,
                null,
                TunSiteStatus.Down,
                lastSslErrors,
                0);

            Debug.Log.Error($"Can't connect with any gateway from Site '{Name}'");
            return false;
        }

        public void Logout()
        {
            Log.Info("Logout");
            ResetCachedTokens();
        }

        public void CloseTunnel(bool sendStatus = true)
        {
            Log.Info("CloseTunnel");
            if (sendStatus)
            {
                _tun.SetSiteStatus(
                    Name,
                    null,
                    null,
                    null,
                    TunSiteStatus.Down,
                    SslErrorCode.NO_ERROR,
                    0);
            }

            _tunnelRulesReady = false;

            if (_tunnelCtx == IntPtr.Zero)
            {
                return;
            }
            // The field is cleared before disconnecting, so sends that run afterwards see no
            // tunnel and fail instead of using a closed context.
            var ctx = _tunnelCtx;
            _tunnelCtx = IntPtr.Zero;
            OpenSslWrapper.shim_disconnect(ctx);
        }

        private static bool IsIP4Routeable(byte[] addr)
        {
            if (addr[0] == 0
                || addr[0] == 127
                || (addr[0] == 255 && addr[1] == 255 && addr[2] == 255 && addr[3] == 255)
                || (addr[0] & 0xf0) == 0xe0 // multicast
                || (addr[0] == 169 && addr[1] == 254)) // link-local
            {
                return false;
            }

            return true;
        }

        private static bool IsIP6Routeable(byte[] addr)
        {
            if (addr[0] == 0xFF // multicast
                || (addr[0] == 0xFE && (addr[1] & 0xC0) == 0x80) // link-local
                || (addr[0] == 0x20 && (addr[1] == 0x01 || addr[1] == 0x02))) // Teredo/6to4
            {
                return false;
            }

            // exclude :: regardless of prefix length
            int i;
            // Counts the leading zero bytes. Sixteen of them means ::, and fifteen followed by
            // 0x01 means ::1.
            for (i = 0; i < 16; i++)
            {
                if (addr[i] != 0)
                {
                    break;
                }
            }
            if (i == 16 || (i == 15 && addr[15] == 0x01)) // :: or ::1
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Dispatches one control packet whose byte 1 is the subtype and bytes 2 and 3 the
        /// big-endian payload length. Packets shorter than the 4-byte header are ignored.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            if (len < CTRL_MSG_HDR_SIZE)
                return;

            int length;
            if (checkHeader)
            {
                length = (packet[2] * 256) + packet[3];
                // When checkHeader is set, the declared length must match the received length
                // exactly. Otherwise the packet is dropped.
                if (CTRL_MSG_HDR_SIZE + length != len)
                {
                    // this is an invalid control packet, and should be logged. but
                    // let us not go overboard.
                    Log.Info("Invalid control packet.");
                    return;
                }
            }
            else
            {
                length = len - CTRL_MSG_HDR_SIZE;
            }

            switch (packet[1])
            {
                case VpnSubTypeReady:
                    {
                        Log.Debug("READY");
                        _tun.SetSiteStatus(
                            Name,
                            _currentVpnGateway.Id,
                            _currentHost,
                            _currentIP,
                            TunSiteStatus.Up,
                            SslErrorCode.NO_ERROR,
                            _protocolVersion);
                    }
                    break;
                case VpnSubTypeIpStates:
                    {
                    }
                    break;
                case VpnSubTypePing:
                    {
                        Log.Debug("PING");
                        // The ping is echoed back unchanged except for its subtype, reusing the
                        // caller's buffer.
                        packet[1] = VpnSubTypePong;
                        OpenSslWrapper.shim_write(_tunnelCtx, packet, len, 0);
                        Log.Debug("sent PONG back");
                    }
                    break;
                case VpnSubTypePong:
                    {
                        Log.Debug("PONG");
                    }
                    break;
                case VpnSubTypeRulesInPlace:
                    {
                        Log.Debug("RULES");
                        if (!_tunnelRulesReady)
                        {
                            _tunnelRulesReady = true;
                        }
                    }
                    break;
                case VpnSubTypeJsonRpc:
                    {
                        Log.Debug("JSONRPC");
                        if (length <= 0)
                        {
                            Log.Debug("Empty JSONRPC Packet.");
                            break;
                        }
                        var compress = packet[4];

                        Log.Debug("Compression: " + compress);
                        byte[] buf = packet;
                        int pos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        // The first payload byte is the compression flag, so it is taken off the
                        // data length.
                        length--;
                        switch (compress)
                        {
                            case Uncompressed:
                                break;
                            case ZlibCompression:
                                {
                                    Log.Debug("got compressed sendto");
                                    // The unpacked size is capped at 64 times the packed size. A
                                    // negative result from unpack drops the whole packet.
                                    var maxLen = length * 64;
                                    var unpackBuf = new byte[maxLen];
                                    length = OpenSslWrapper.shim_unpack(
                                        compress,
                                        buf,
                                        pos,
                                        length,
                                        unpackBuf,
                                        unpackBuf.Length);
                                    if (length < 0)
                                    {
                                        Log.Debug("Failed to unpack sendto");
                                        return;
                                    }

                                    buf = unpackBuf;
                                    pos = 0;
                                }
                                break;
                            default:
                                {
                                    Log.Debug("Unsupported compression type");
                                    return;
                                }
                        }

                        _tun.SendTo(Name, Encoding.ASCII.GetString(buf, pos, length));
                    }
                    break;
                case VpnSubTypeRoutes:
                    {
                        Log.Debug("ROUTES");
                        if (length <= 0)
                        {
                            Log.Debug("Empty ROUTES Packet.");
                            break;
                        }

                        // This packets are only received if site is configured for EntitlementBasedRouting.
                        // We keep this if condition as a safeguard but appliance side should never send this packets
                        // if site is not configured with EntitlementBasedRouting
                        if (!EntitlementBasedRouting)
                        {
                            break;
                        }

                        var compress = packet[4];

                        Log.Debug("Compression: " + compress);
                        byte[] buf = packet;
                        int pos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        length--;
                        switch (compress)
                        {
                            case Uncompressed:
                                break;
                            case ZlibCompression:
                                {
                                    Log.Debug("got compressed routes");
                                    var maxLen = length * 64;
                                    var unpackBuf = new byte[maxLen];
                                    length = OpenSslWrapper.shim_unpack(
                                        compress,
                                        buf,
                                        pos,
                                        length,
                                        unpackBuf,
                                        unpackBuf.Length);
                                    if (length < 0)
                                    {
                                        Log.Debug("Failed to unpack routes");
                                        return;
                                    }
                                    buf = unpackBuf;
                                    pos = 0;
                                }
                                break;
                            default:
                                {
                                    Log.Debug("Unsupported compression type");
                                    return;
                                }
                        }

                        // Each route entry is a family byte, a prefix-length byte, and then 4 or
                        // 16 address bytes. An entry with an unknown family or too few bytes stops
                        // the parsing, but routes read up to that point are still applied.
                        int end = pos + length;
                        var routes = new List<string>();
                        while (pos < length)
                        {
                            if (pos + 2 > end)
                            {
                                Log.Debug("Truncated route");
                                break;
                            }
                            byte family = buf[pos];
                            int pfxlen = buf[pos + 1];
                            pos += 2;
                            String newroute = null;

                            if (family == IpRouteInet4 && pfxlen < 33 && pos + 4 <= end)
                            {
                                byte[] addr = new byte[4];

                                Array.Copy(buf, pos, addr, 0, 4);
                                // Entries with a zero prefix, an unroutable address, or a family
                                // this site has no address for are read past but not added.
                                if (Ip4 != null && pfxlen > 0 && IsIP4Routeable(addr))
                                {
                                    var ip = new IPAddress(addr);
                                    newroute = ip + "/" + pfxlen;
                                }
                                pos += 4;
                            }
                            else if (family == IpRouteInet6 && pfxlen < 129 && pos + 16 <= end)
                            {
                                byte[] addr = new byte[16];

                                Array.Copy(buf, pos, addr, 0, 16);
                                if (Ip6 != null && pfxlen > 0 && IsIP6Routeable(addr))
                                {
                                    var ip = new IPAddress(addr);
                                    newroute = ip + "/" + pfxlen;
                                }
                                pos += 16;
                            }
                            else
                            {
                                Log.Debug("Got illegal address family");
                                break;
                            }
                            // Repeated routes in the same packet are kept only once.
                            if (newroute != null && !routes.Exists(x => x.Equals(newroute)))
                            {
                                routes.Add(newroute);
                                Log.Debug("Got dynamic route: " + newroute);
                            }
                        }

                        UpdateDynamicRoutes(routes);
                    }
                    break;
                case VpnSubTypeFragment:
                    {
                        // Packets this short are too small to hold the fragment header and any
                        // data, so they end any reassembly in progress.
                        if (length <= 11)
                        {
                            Log.Debug("Too short fragment");
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                            break;
                        }
                        // Bytes 6 to 9 hold, big-endian, how many data bytes of the message still
                        // follow after this fragment. Byte 4 holds the subtype of the whole
                        // message and byte 5 its compression.
                        uint fragmentDataLength = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 2);
                        uint fragmentLength = (uint)(len - CTRL_MSG_HDR_SIZE - CTRL_FRAGMENT_HDR_SIZE);
                        // A position of zero means no reassembly is in progress, so this fragment
                        // opens a new message and fixes its subtype, compression and total length.
                        if (fragmentPacketPos == 0)
                        {
                            // The total is this fragment's data plus what the sender says still
                            // follows. It is computed as ulong so that adding the two uint values
                            // cannot wrap around.
                            ulong totalLength = (ulong)fragmentDataLength + fragmentLength;
                            // The whole message plus its 5-byte header must fit in an int-indexed
                            // array. A larger message is dropped and any reassembly state is
                            // cleared.
                            if (totalLength > (ulong)(int.MaxValue - CTRL_MSG_HDR_SIZE - CTRL_COMPRESSION_HDR_SIZE))
                            {
                                Log.Debug("Fragmented packet too large");
                                fragmentPacketPos = 0;
                                fragmentPacket = null;
                                break;
                            }
                            fragmentSubtype = packet[4];
                            fragmentCompression = packet[5];
                            fragmentTotalLength = (uint)totalLength;
                            // The buffer is first sized for the header and this fragment only, and
                            // EnsureFragmentCapacity grows it as later fragments arrive.
                            fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE
                                + (int)fragmentLength];
                        }
                        else
                        {
                            //assumes client<->appliance communication ordering (TCP)
                            if (packet[4] != fragmentSubtype || packet[5] != fragmentCompression
                                || (ulong)(fragmentTotalLength - fragmentPacketPos) != ((ulong)fragmentDataLength + fragmentLength))
                            {
                                Log.Debug("Out of order fragment");
                                fragmentPacketPos = 0;
                                fragmentPacket = null;
                                break;
                            }
                            EnsureFragmentCapacity((int)(CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos + fragmentLength));
                        }
                        Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE,
                            fragmentPacket, (uint)(CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos), (long)fragmentLength);
                        fragmentPacketPos += fragmentLength;
                        // Once every byte has arrived, a plain 5-byte control header is written in
                        // front of the data and the message is handled as if it had come in one
                        // piece.
                        if (fragmentPacketPos == fragmentTotalLength)
                        {
                            fragmentPacket[0] = VpnTypeCtrl;
                            fragmentPacket[1] = fragmentSubtype;
                            // The length bytes are zeroed because the reassembled message may
                            // exceed 65535 bytes. The recursive call passes checkHeader false, so
                            // its length comes from the len argument instead.
                            fragmentPacket[2] = fragmentPacket[3] = 0;
                            fragmentPacket[4] = fragmentCompression;
                            HandleControlPacket(fragmentPacket, (int)(CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentTotalLength),
                                checkHeader: false);
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                        }
                    }
                    break;
                case VpnSubTypeStatistics:
                    {
                    }
                    break;
                case VpnSubTypeAppHealth:
                    {
                    }
                    break;
            }
        }

        /// <summary>
        /// Grows the reassembly buffer to at least the needed size. The buffer doubles at a time
        /// but never goes past header plus total length. For example, with a 1000-byte buffer, a
        /// 5005-byte limit and 1500 needed, it grows to max(1500, min(2000, 5005)) = 2000.
        /// </summary>
        private void EnsureFragmentCapacity(int needed)
        {
            if (fragmentPacket.Length >= needed)
                return;
            long limit = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (long)fragmentTotalLength;
            long target = Math.Max((long)needed, Math.Min((long)fragmentPacket.Length * 2, limit));
            Array.Resize(ref fragmentPacket, (int)target);
        }

        /// <summary>
        /// Reads a big-endian unsigned 32-bit value at pos. The caller must make sure pos + 3 is
        /// inside the array.
        /// </summary>
        private uint GetUInt32(byte[] x, int pos)
        {
            return ((uint)(x[pos]) << 24) | ((uint)(x[pos + 1]) << 16)
                | ((uint)(x[pos + 2]) << 8) | (uint)(x[pos + 3]);
        }

        /// <summary>
        /// Makes the tunnel match the new dynamic route set. Routes missing from it are removed,
        /// and routes not seen before are added, except the static Routes, which are never added
        /// or removed here. The new list then replaces the old one. An empty list removes every
        /// dynamic route.
        /// </summary>
        private void UpdateDynamicRoutes(List<string> routes)
        {
            foreach (var route in _dynamicRoutes)
            {
                if (!routes.Exists(x => x.Equals(route)) && !Routes.Exists(x => x.Equals(route)))
                {
                    Log.Info($"Route {route} was removed, removing from SdpProxy");
                    _tun.RemoveSiteRoute(ProxySiteId, route);
                }
            }
            foreach (var route in routes)
            {
                if (!_dynamicRoutes.Exists(x => x.Equals(route)) && !Routes.Exists(x => x.Equals(route)))
                {
                    Log.Info($"Route {route} was added, updating in SdpProxy");
                    _tun.AddSiteRoute(ProxySiteId, route);
                }
            }
            _dynamicRoutes = routes;
        }


        /// <summary>
        /// Sends one JSON-RPC message as a control packet. Login and update-tokens messages are
        /// cached first, unless cache is false, so they can be replayed after a reconnect. Returns
        /// true only when every byte was written.
        /// </summary>
        public bool SendTo(string msg, bool cache = true)
        {
            if (cache)
            {
                UpdateCachedTokens(msg);
            }
            var data = Encoding.ASCII.GetBytes(msg);
            int msgLen = data.Length;

            int headerLen = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
            var controlBuffer = new byte[headerLen + msgLen];

            controlBuffer[0] = VpnTypeCtrl;
            controlBuffer[1] = VpnSubTypeJsonRpc;
            controlBuffer[headerLen - 1] = Uncompressed;
            System.Buffer.BlockCopy(data, 0, controlBuffer, headerLen, msgLen);

            if (msgLen > 100) // Small packets typically don't compress very well
            {
                // The packed output overwrites the uncompressed copy in place and may take at most
                // msgLen bytes. It is only used when the result is positive, so otherwise the
                // plain copy and the Uncompressed flag stay.
                int compressedSize = OpenSslWrapper.shim_pack(ZlibCompression, data, msgLen, controlBuffer, headerLen, msgLen);
                if (compressedSize > 0)
                {
                    msgLen = compressedSize;
                    controlBuffer[headerLen - 1] = ZlibCompression;
                }
            }
            // From here msgLen counts the compression byte too, since the 16-bit length field
            // covers everything after the 4-byte header.
            msgLen++; // compression byte

            bool ret = false;

            // Over DTLS a control message must fit in one 16384-byte TLS record, because it is not
            // fragmented there.
            if (CTRL_MSG_HDR_SIZE + msgLen > TLS_RECORD_SIZE
                && _currentVpnGateway.Protocol.Equals("dtls"))
            {
                Log.Debug($"Packet size too large for DTLS: {CTRL_MSG_HDR_SIZE + msgLen}");
                return false;
            }

            // A control header carries only a 16-bit length, so longer messages are split into
            // fragment packets. The compression byte is not copied into the data; it travels in
            // byte 5 of each fragment instead.
            if (msgLen > 65535)
            {
                ret = true;
                int count = 0;
                msgLen--; // compression byte counts only once
                // 65539 is the 4-byte control header plus 65535, the largest 16-bit length. Each
                // fragment is 6 fragment-header bytes plus at most 65529 data bytes.
                var fragmentBuffer = new byte[MAX_PACKET_SIZE];
                while (count < msgLen)
                {
                    fragmentBuffer[0] = VpnTypeCtrl;
                    fragmentBuffer[1] = VpnSubTypeFragment;
                    int fragment = msgLen - count;
                    if (fragment > MAX_FRAGMENT_DATA_LEN)
                    {
                        fragment = MAX_FRAGMENT_DATA_LEN;
                    }
                    fragmentBuffer[2] = (byte)((fragment + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    fragmentBuffer[3] = (byte)((fragment + CTRL_FRAGMENT_HDR_SIZE) % 256);
                    fragmentBuffer[4] = VpnSubTypeJsonRpc; // original subtype
                    fragmentBuffer[5] = controlBuffer[headerLen - 1];
                    // The remaining count lets the receiver work out the total from the first
                    // fragment. For example, 100000 bytes go out as 65529 with 34471 remaining,
                    // then 34471 with 0 remaining.
                    int remaining = msgLen - count - fragment;
                    fragmentBuffer[6] = (byte)((remaining >> 24) & 0xFF);
                    fragmentBuffer[7] = (byte)((remaining >> 16) & 0xFF);
                    fragmentBuffer[8] = (byte)((remaining >> 8) & 0xFF);
                    fragmentBuffer[9] = (byte)(remaining & 0xFF);
                    System.Array.Copy(controlBuffer, headerLen + count, fragmentBuffer, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragment);
                    int written = (_tunnelCtx != IntPtr.Zero) ?
                        OpenSslWrapper.shim_write(_tunnelCtx, fragmentBuffer, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragment, 0) : -1;
                    // A short or failed write stops the loop and makes the whole send report
                    // false. Fragments already written are not taken back.
                    if (written != CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragment)
                    {
                        ret = false;
                        break;
                    }
                    count += fragment;
                }
            }
            else
            {
                controlBuffer[2] = (byte)(msgLen / 256);
                controlBuffer[3] = (byte)(msgLen % 256);
                // With no open tunnel the write is skipped and -1 makes the send report false.
                int written = (_tunnelCtx != IntPtr.Zero) ?
                    OpenSslWrapper.shim_write(_tunnelCtx, controlBuffer, CTRL_MSG_HDR_SIZE + msgLen, 0) : -1;
                ret = written == CTRL_MSG_HDR_SIZE + msgLen;
            }
            return ret;
        }
    }
}
