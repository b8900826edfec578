// Part of the stand-in for a gateway (the server at a site that carries the client's tunnel and
// control channel), not the product. One tunnel: the control packets of the client's tunnel
// library (4-byte header: type 250, subtype, 16-bit length), READY after the handshake, PONG
// for PING, the JSON-RPC login/update-tokens with token checks, and the site's dynamic routes.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.Servers.Gateway
{
    internal sealed class GatewaySession
    {
        private const byte ControlType = 250;
        private const byte Ready = 0, Ping = 2, Pong = 3, Routes = 5, JsonRpc = 7, Fragment = 8;
        private const byte Uncompressed = 0, Zlib = 2;

        // The control channel error codes the client maps (ControlChannelClient).
        private const int NoSession = 0, InvalidMessage = 2, ClaimsTokenInvalid = 3, EntitlementTokenInvalid = 4,
            ClaimsTokenExpired = 5, EntitlementTokenExpired = 6, UntrustedClaimsTokenInvalid = 9;

        private readonly GatewayStandIn _gateway;
        private readonly TcpClient _client;
        private readonly SslStream _stream;
        private readonly object _writeLock = new object();
        private MemoryStream _fragments;
        private string _user;

        public GatewaySession(GatewayStandIn gateway, TcpClient client, SslStream stream)
        {
            _gateway = gateway;
            _client = client;
            _stream = stream;
        }

        public bool LoggedIn => _user != null;

        public void Run()
        {
            try
            {
                Send(Ready, new byte[0]);
                var header = new byte[4];
                while (true)
                {
                    _stream.ReadExactly(header, 0, 4);
                    var payload = new byte[header[2] * 256 + header[3]];
                    _stream.ReadExactly(payload, 0, payload.Length);
                    if (header[0] == ControlType)
                    {
                        Handle(header[1], payload);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is EndOfStreamException)
            {
            }
            finally
            {
                Close();
            }
        }

        public void Close()
        {
            _gateway.Remove(this);
            _stream.Dispose();
            _client.Dispose();
        }

        public void SendJson(JsonNode message)
        {
            var data = Encoding.UTF8.GetBytes(message.ToJsonString());
            if (data.Length > 100)
            {
                var packed = new MemoryStream();
                packed.WriteByte(Zlib);
                using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
                {
                    zlib.Write(data);
                }

                Send(JsonRpc, packed.ToArray());
            }
            else
            {
                Send(JsonRpc, new[] { Uncompressed }.Concat(data).ToArray());
            }
        }

        private void Handle(byte subtype, byte[] payload)
        {
            switch (subtype)
            {
                case Ping:
                    Send(Pong, payload);
                    break;
                case JsonRpc when payload.Length > 0:
                    HandleJson(payload[0], payload.AsSpan(1).ToArray());
                    break;
                case Fragment when payload.Length > 6:
                    // Bytes 0 and 1: subtype and compression of the whole message; 2 to 5: how
                    // many data bytes still follow after this fragment.
                    _fragments ??= new MemoryStream();
                    _fragments.Write(payload, 6, payload.Length - 6);
                    if (payload[2] == 0 && payload[3] == 0 && payload[4] == 0 && payload[5] == 0)
                    {
                        var whole = _fragments.ToArray();
                        _fragments = null;
                        if (payload[0] == JsonRpc)
                        {
                            HandleJson(payload[1], whole);
                        }
                    }

                    break;
            }
        }

        private void HandleJson(byte compression, byte[] data)
        {
            JsonObject request;
            try
            {
                if (compression == Zlib)
                {
                    using var zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
                    using var plain = new MemoryStream();
                    zlib.CopyTo(plain);
                    data = plain.ToArray();
                }

                request = JsonNode.Parse(data) as JsonObject;
            }
            catch (Exception e) when (e is JsonException || e is InvalidDataException)
            {
                return;
            }

            var method = request?["method"]?.GetValue<string>();
            var id = request?["id"]?.DeepClone();
            if (method == null || id == null)
            {
                return;
            }

            var parameters = request["params"] as JsonObject ?? new JsonObject();
            var (code, message) = method switch
            {
                "login" => Login(parameters),
                "update-tokens" => _user == null ? (NoSession, "no session") : Login(parameters, _user),
                _ => (-32601, "Method not found: " + method)
            };
            var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id };
            if (code == null)
            {
                reply["result"] = true;
            }
            else
            {
                reply["error"] = new JsonObject { ["code"] = code, ["message"] = message };
            }

            SendJson(reply);
            if (code == null && method == "login" && _gateway.Site.EntitlementBasedRouting)
            {
                SendRoutes();
            }
        }

        private (int?, string) Login(JsonObject parameters, string user = null)
        {
            var claimsToken = parameters["claimsToken"]?.GetValue<string>();
            var entitlementToken = parameters["entitlementToken"]?.GetValue<string>();
            var untrusted = parameters["untrustedClaimsToken"]?.GetValue<string>();
            if (user == null && (claimsToken == null || entitlementToken == null))
            {
                return (InvalidMessage, "login needs a claims and an entitlement token");
            }

            if (claimsToken != null)
            {
                var (claims, expired) = Verify(claimsToken);
                if (claims == null)
                {
                    return expired ? (ClaimsTokenExpired, "claims token expired") : (ClaimsTokenInvalid, "claims token invalid");
                }

                user = claims["sub"]?.GetValue<string>();
            }

            if (entitlementToken != null)
            {
                var (entitlement, expired) = Verify(entitlementToken);
                if (entitlement == null)
                {
                    return expired ? (EntitlementTokenExpired, "entitlement token expired") : (EntitlementTokenInvalid, "entitlement token invalid");
                }

                if (entitlement["site"]?["name"]?.GetValue<string>() != _gateway.Site.Name || entitlement["sub"]?.GetValue<string>() != user)
                {
                    return (EntitlementTokenInvalid, "entitlement token is not for this site and user");
                }
            }

            if (!string.IsNullOrEmpty(untrusted) && !IsUntrustedClaimsToken(untrusted))
            {
                return (UntrustedClaimsTokenInvalid, "device claims unreadable");
            }

            _user = user;
            Console.WriteLine($"Gateway {_gateway.Gateway.Name}: '{user}' logged in to site '{_gateway.Site.Name}'.");
            return (null, null);
        }

        private (JsonObject, bool) Verify(string token)
        {
            var parts = token.Split('.');
            try
            {
                if (parts.Length != 3)
                {
                    return (null, false);
                }

                var data = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                var signature = Controller.Jwt.Decode(parts[2]);
                if (!_gateway.Controller.TrustedCas.Any(ca => ca.Key.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)))
                {
                    return (null, false);
                }

                var payload = Controller.Jwt.Parse(parts[1]);
                var expires = payload?["exp"]?.GetValue<long>() ?? 0;
                return expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? (payload, false) : (null, true);
            }
            catch (Exception e) when (e is FormatException || e is JsonException || e is InvalidOperationException)
            {
                return (null, false);
            }
        }

        private static bool IsUntrustedClaimsToken(string token)
        {
            var parts = token.Split('.');
            try
            {
                return parts.Length == 3 && Controller.Jwt.Parse(parts[0])?["alg"]?.GetValue<string>() == "none"
                       && Controller.Jwt.Parse(parts[1])?["claims"] is JsonObject;
            }
            catch (Exception e) when (e is FormatException || e is JsonException || e is InvalidOperationException)
            {
                return false;
            }
        }

        private void SendRoutes()
        {
            var routes = new MemoryStream();
            routes.WriteByte(Uncompressed);
            foreach (var route in _gateway.Site.DynamicRoutes)
            {
                var parts = route.Split('/');
                var address = IPAddress.Parse(parts[0]).GetAddressBytes();
                routes.WriteByte((byte)(address.Length == 4 ? 4 : 6));
                routes.WriteByte(byte.Parse(parts[1]));
                routes.Write(address);
            }

            Send(Routes, routes.ToArray());
        }

        private void Send(byte subtype, byte[] payload)
        {
            var packet = new byte[4 + payload.Length];
            packet[0] = ControlType;
            packet[1] = subtype;
            packet[2] = (byte)(payload.Length / 256);
            packet[3] = (byte)(payload.Length % 256);
            payload.CopyTo(packet, 4);
            try
            {
                lock (_writeLock)
                {
                    _stream.Write(packet);
                    _stream.Flush();
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                Close();
            }
        }
    }
}
