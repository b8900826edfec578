// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates), not the product. Hosts the controller REST API over HTTPS on 127.0.0.1
// with a CA, a next CA and a server certificate made at start, all in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Stubs.Servers.Controller
{
    public sealed class ControllerStandIn : IDisposable
    {
        private const string CaName = "Stand-in Controller CA";

        private readonly object _lock = new object();
        private readonly List<CertificateAuthority> _retired = new List<CertificateAuthority>();
        private readonly List<X509Certificate2> _serverCertificates = new List<X509Certificate2>();
        private CertificateAuthority _ca;
        private CertificateAuthority _next;
        private int _generation = 2;
        private WebApplication _app;

        public StubsConfig Config { get; }

        /// <summary>
        /// Push approvals, security keys and removed sessions.
        /// </summary>
        public SecondFactors SecondFactors { get; } = new SecondFactors();
        public Uri Url { get; private set; }
        public string CaCertificatePem => CurrentCa.CertificatePem;
        public string NextCaCertificatePem => NextCa.CertificatePem;

        /// <summary>
        /// SHA-256 hex of the current CA certificate DER.
        /// </summary>
        public string CaFingerprint => CurrentCa.Fingerprint;

        /// <summary>
        /// PEM SubjectPublicKeyInfo of the key that signs tokens now (the current CA key).
        /// </summary>
        public string SigningPublicKeyPem => CurrentCa.PublicKeyPem;

        internal CertificateAuthority CurrentCa
        {
            get { lock (_lock) return _ca; }
        }

        internal CertificateAuthority NextCa
        {
            get { lock (_lock) return _next; }
        }

        /// <summary>
        /// The current CA first, then the ones it replaced: tokens and certificates they issued stay
        /// valid until they expire.
        /// </summary>
        internal List<CertificateAuthority> TrustedCas
        {
            get { lock (_lock) return new[] { _ca }.Concat(_retired).ToList(); }
        }

        private X509Certificate2 ServerCertificate
        {
            get { lock (_lock) return _serverCertificates[_serverCertificates.Count - 1]; }
        }

        private ControllerStandIn(StubsConfig config)
        {
            Config = config;
            _ca = CertificateAuthority.Create(CaName);
            _next = CertificateAuthority.Create(CaName + " " + _generation);
            _serverCertificates.Add(_ca.IssueServerCertificate());
        }

        /// <summary>
        /// Starts listening on https://127.0.0.1:port/ (0: any free port) and returns once it does.
        /// </summary>
        public static ControllerStandIn Start(StubsConfig config, int port)
        {
            var standIn = new ControllerStandIn(config);
            try
            {
                standIn.Listen(port);
            }
            catch
            {
                standIn.Dispose();
                throw;
            }

            return standIn;
        }

        private void Listen(int port)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddSingleton<IHostLifetime, HostLifetime>();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port,
                listen => listen.UseHttps(https => https.ServerCertificateSelector = (connection, name) => ServerCertificate)));
            _app = builder.Build();

            var api = new ControllerApi(this);
            _app.Map("/api/v{version}/{**path}", (RequestDelegate)api.Handle);
            var saml = new SamlPage(this);
            _app.MapGet("/saml", (RequestDelegate)saml.Show);
            _app.MapPost("/saml", (RequestDelegate)saml.SignIn);
            _app.StartAsync().GetAwaiter().GetResult();

            var address = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            Url = new Uri($"https://{IPAddress.Loopback}:{new Uri(address).Port}/");
        }

        /// <summary>
        /// The next CA becomes the CA: it signs the server certificate, the tokens and the VPN
        /// certificates from now on, and a new next CA is made.
        /// </summary>
        public void RotateToNextCa()
        {
            var next = CertificateAuthority.Create(CaName + " " + (_generation + 1));
            lock (_lock)
            {
                _generation++;
                _retired.Insert(0, _ca);
                _ca = _next;
                _next = next;
                _serverCertificates.Add(_ca.IssueServerCertificate());
            }
        }

        public void Dispose()
        {
            if (_app != null)
            {
                _app.StopAsync().GetAwaiter().GetResult();
                _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
                _app = null;
            }

            lock (_lock)
            {
                _serverCertificates.ForEach(certificate => certificate.Dispose());
                _retired.ForEach(ca => ca.Dispose());
                _ca.Dispose();
                _next.Dispose();
                _serverCertificates.Clear();
                _retired.Clear();
            }
        }
    }
}
