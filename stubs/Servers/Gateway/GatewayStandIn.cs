// Part of the stand-in for a gateway (the server at a site that carries the client's tunnel and
// control channel), not the product. Listens with TLS on 127.0.0.1, requires a client
// certificate from the controller stand-in's CA, and runs one GatewaySession per tunnel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Threading;
using Stubs.Servers.Controller;

namespace Stubs.Servers.Gateway
{
    public sealed class GatewayStandIn : IDisposable
    {
        private readonly object _lock = new object();
        private readonly List<GatewaySession> _sessions = new List<GatewaySession>();
        private readonly TcpListener _listener;
        private readonly X509Certificate2 _serverCertificate;
        private volatile bool _stopped;

        public ControllerStandIn Controller { get; }
        public SiteConfig Site { get; }
        public GatewayConfig Gateway { get; }
        public int Port { get; }

        private GatewayStandIn(ControllerStandIn controller, SiteConfig site, GatewayConfig gateway, int port)
        {
            Controller = controller;
            Site = site;
            Gateway = gateway;
            _serverCertificate = controller.CurrentCa.IssueServerCertificate();
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        public static GatewayStandIn Start(ControllerStandIn controller, SiteConfig site, GatewayConfig gateway, int port)
        {
            var standIn = new GatewayStandIn(controller, site, gateway, port);
            gateway.Port = standIn.Port;
            new Thread(standIn.Accept) { IsBackground = true, Name = "Gateway " + gateway.Name }.Start();
            return standIn;
        }

        public int LoggedInSessions
        {
            get { lock (_lock) return _sessions.Count(session => session.LoggedIn); }
        }

        public int Notify(string method, JsonNode parameters)
        {
            var message = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters?.DeepClone() };
            var sessions = Sessions().Where(session => session.LoggedIn).ToList();
            foreach (var session in sessions)
            {
                session.SendJson(message);
            }

            return sessions.Count;
        }

        public void DropConnections()
        {
            foreach (var session in Sessions())
            {
                session.Close();
            }
        }

        internal void Remove(GatewaySession session)
        {
            lock (_lock)
            {
                _sessions.Remove(session);
            }
        }

        private List<GatewaySession> Sessions()
        {
            lock (_lock)
            {
                return _sessions.ToList();
            }
        }

        private void Accept()
        {
            while (!_stopped)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }

                new Thread(() => Serve(client)) { IsBackground = true, Name = "Gateway session" }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            var stream = new SslStream(client.GetStream(), false);
            try
            {
                stream.AuthenticateAsServer(new SslServerAuthenticationOptions
                {
                    ServerCertificate = _serverCertificate,
                    ClientCertificateRequired = true,
                    ApplicationProtocols = new List<SslApplicationProtocol> { new SslApplicationProtocol("ctrl/1") },
                    RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => IsFromControllerCa(certificate)
                });
            }
            catch (Exception e)
            {
                Console.WriteLine($"Gateway {Gateway.Name}: handshake refused: {e.Message}");
                stream.Dispose();
                client.Dispose();
                return;
            }

            var session = new GatewaySession(this, client, stream);
            lock (_lock)
            {
                if (_stopped)
                {
                    session.Close();
                    return;
                }

                _sessions.Add(session);
            }

            session.Run();
        }

        private bool IsFromControllerCa(X509Certificate certificate)
        {
            if (certificate == null)
            {
                return false;
            }

            using var chain = new X509Chain();
            using var leaf = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            foreach (var ca in Controller.TrustedCas)
            {
                chain.ChainPolicy.CustomTrustStore.Add(ca.Certificate);
            }

            return chain.Build(leaf);
        }

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
            DropConnections();
            _serverCertificate.Dispose();
        }
    }
}
