// Stand-in for a FIDO2 security key attached to the device (a USB authenticator), not the
// product. It holds ECDSA P-256 credentials made at enrolment and, on the client's request over
// 127.0.0.1 (one JSON line { "rp", "credentialId", "challenge" }), signs "<rp>.<challenge>" with
// the credential and answers { "assertion": base64url signature } or { "error" }.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Stubs.Fido2
{
    public sealed class SecurityKeyStandIn : IDisposable
    {
        private readonly Dictionary<string, (string RelyingParty, ECDsa Key)> _credentials =
            new Dictionary<string, (string, ECDsa)>();
        private readonly TcpListener _listener;
        private readonly Thread _thread;

        public int Port { get; }

        public bool Present { get; set; } = true;

        public SecurityKeyStandIn(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint) _listener.LocalEndpoint).Port;
            _thread = new Thread(Serve) { IsBackground = true, Name = "Security key stand-in" };
            _thread.Start();
        }

        public (string CredentialId, string PublicKeyPem) Register(string relyingParty)
        {
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            lock (_credentials)
            {
                _credentials[id] = (relyingParty, key);
            }
            return (id, key.ExportSubjectPublicKeyInfoPem());
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }

                using (client)
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true })
                {
                    try
                    {
                        writer.WriteLine(Answer(JsonNode.Parse(reader.ReadLine() ?? "{}") as JsonObject).ToJsonString());
                    }
                    catch (Exception e) when (e is IOException || e is System.Text.Json.JsonException)
                    {
                    }
                }
            }
        }

        private JsonObject Answer(JsonObject request)
        {
            var rp = (string) request?["rp"];
            var id = (string) request?["credentialId"];
            var challenge = (string) request?["challenge"];
            lock (_credentials)
            {
                if (!Present)
                {
                    return new JsonObject { ["error"] = "no security key is plugged in" };
                }

                if (id == null || challenge == null || !_credentials.TryGetValue(id, out var credential) || credential.RelyingParty != rp)
                {
                    return new JsonObject { ["error"] = "no credential for this relying party" };
                }

                // This signs "<rp>.<challenge>" directly. A FIDO2 authenticator instead signs its
                // authenticator data followed by the client data hash, so these signatures are not
                // WebAuthn assertions.
                var signature = credential.Key.SignData(Encoding.UTF8.GetBytes(rp + "." + challenge), HashAlgorithmName.SHA256);
                return new JsonObject { ["assertion"] = Convert.ToBase64String(signature).TrimEnd('=').Replace('+', '-').Replace('/', '_') };
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_credentials)
            {
                foreach (var credential in _credentials.Values)
                {
                    credential.Key.Dispose();
                }
                _credentials.Clear();
            }
        }
    }
}
