using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Remedy;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.TunDriver;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Proxy;
using Shared.Vpn;
using Stubs.Servers;
using Stubs.Servers.Controller;
using Stubs.Servers.Gateway;
using Xunit;
using ControllerApi = Shared.Client.Logic.Components.Controller.ControllerApi;

namespace Security.Tests
{
    public sealed class GatewayFixture : IDisposable
    {
        public GatewayFixture()
        {
            Config = ControllerStandInFixture.Config(4);
            Config.Sites[0].Ip4 = "100.64.0.2";
            Config.Sites[0].EntitlementBasedRouting = true;
            Config.Sites[0].DynamicRoutes.Add("198.51.100.0/24");
            Controller = ControllerStandIn.Start(Config, 0);
            // Started on port 0, the gateway writes its real port into the shared GatewayConfig.
            Gateway = GatewayStandIn.Start(Controller, Config.Sites[0], Config.Sites[0].Gateways[0], 0);
        }

        public StubsConfig Config { get; }
        public ControllerStandIn Controller { get; }
        public GatewayStandIn Gateway { get; }

        public void Dispose()
        {
            // The gateway is stopped first, because its certificate and client checks come from
            // this controller.
            Gateway.Dispose();
            Controller.Dispose();
        }
    }

    /// <summary>
    /// Tunnels, SiteStatusProvider, SitesLogic and GatewayLogic against the controller and gateway
    /// stand-ins, with tokens and a VPN certificate from ControllerApi.
    /// </summary>
    public class GatewayTests : IClassFixture<GatewayFixture>, IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "gateway-tests-" + Guid.NewGuid());
        private readonly GatewayFixture _fixture;
        private readonly TokenProvider _tokens = new TokenProvider();
        private readonly CertificateProvider _certificates;
        private readonly ProxyTunDevice _device = new ProxyTunDevice();
        private readonly SiteStatusProvider _siteStatus;
        private readonly TunDriverLogic _tun;
        private readonly SitesLogic _sites;
        private readonly List<string> _settings = new List<string>();

        public GatewayTests(GatewayFixture fixture)
        {
            _fixture = fixture;
            var app = new AppConfiguration(_folder);
            _certificates = new CertificateProvider(app.SecureStorage);
            var system = new SystemInformationProvider(app.SettingsManager);
            var claims = new UntrustedClaimsHandler(system);
            var api = new ControllerApi(app.SecureStorage, _certificates, _tokens, claims, 5);
            var url = new ControllerUrl(fixture.Controller.Url);
            _certificates.UseController(url);
            _certificates.CaCertificate = api.CoreApi.GetCaCertificate(url);
            api.ReinitializeFetcher(url, 4);
            var local = (CredentialProvider) api.RetrieveProviderNames(url).Single(p => p.Name == "Local");
            local.Credentials = new Credentials("alice", "alice-pass");
            api.UpdateClaimsToken(system.DeviceInfo, local);
            api.UpdateEntitlementTokens();
            Assert.True(api.UpdateVpnCertificate(url));

            _siteStatus = new SiteStatusProviderFactory(_tokens, _device).Create(null);
            _tun = new TunDriverLogicFactory(_device, _certificates).Create(_siteStatus);
            // The handler is attached before any Process call, so the first settings change is
            // recorded too.
            _tun.OnTunDriverSettingsChanged += s => _settings.Add(s.Connected + ":" + string.Join(",", s.Sites));
            var remedies = new ActionLifeCycleLogic(new ActionCenter(), api, _tokens, claims, new LoginData(system.DeviceInfo), null);
            _sites = new SitesLogicFactory(_device, new TimeoutSettings(), _tokens, claims, _certificates).Create(_siteStatus, remedies);
            _siteStatus.UpdateSiteConfig();
        }

        public void Dispose()
        {
            _sites.Dispose();
            _tun.Dispose();
            _siteStatus.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Single assumes the config has exactly one site.
        /// </summary>
        private bool Connected => _sites.GetServices(_tun.TunSettings.Connected).Single().Connected;

        /// <summary>
        /// This drives the logic by hand for at most 200 rounds of 50 ms, about 10 s. It returns
        /// false on timeout. Both components get the same time in each round.
        /// </summary>
        private bool Tick(Func<bool> done)
        {
            for (var i = 0; i < 200; i++)
            {
                var now = Time.GetTimeInSecondsSinceStart();
                _tun.Process(now);
                _sites.SynchronizeSites(_siteStatus.Sites, now);
                if (done())
                {
                    return true;
                }

                Thread.Sleep(50);
            }

            return false;
        }

        [Fact]
        public void ASiteConnectsLogsInAndDropsAndReconnects()
        {
            var statuses = new List<TunSiteStatus>();
            _device.OnSiteStatusChanged += status => statuses.Add(status.Status);

            Assert.True(Tick(() => Connected));
            Assert.Equal("gw1", _sites.GetServices(true).Single().ConnectedGateway);
            Assert.Equal(LogicStatus.Idle, _sites.Status);
            Assert.Equal("True:site1", _settings.Last());
            Assert.True(Tick(() => _device.GetSiteRoutes(1).Contains("198.51.100.0/24")));

            _fixture.Gateway.DropConnections();
            Assert.True(Tick(() => statuses.Contains(TunSiteStatus.Down)));
            Assert.True(Tick(() => Connected));
            // These statuses are recorded from before the first connect. A drop must give Down and
            // then a full Connected, Up again.
            Assert.Equal(new[] { TunSiteStatus.Connected, TunSiteStatus.Up, TunSiteStatus.Down, TunSiteStatus.Connected, TunSiteStatus.Up }, statuses);
        }

        [Fact]
        public void ARefusedClaimsTokenAsksForARefresh()
        {
            var raw = _tokens.ClaimsToken.Token;
            // Replacing the last four characters corrupts the token, so the gateway refuses it and
            // the site never connects.
            _tokens.ClaimsToken = TokenParser.ParseClaimsToken(raw.Substring(0, raw.Length - 4) + "AAAA");

            Assert.True(Tick(() => _tokens.ClaimsTokenValidity == TokenValidity.NeedsRefresh));
            Assert.False(Connected);
        }

        [Fact]
        public void ARevokedEntitlementTokenKeepsTheGatewayLogicWorking()
        {
            Assert.True(Tick(() => Connected));
            var id = _tokens.AuthorizationData.Tokens.Single().TokenId;

            // With timeLeft 0 the token expires at once. SitesLogic must then become Busy instead
            // of failing.
            _fixture.Gateway.Notify("token-revocation", System.Text.Json.Nodes.JsonNode.Parse($"{{\"id\":\"{id}\",\"reason\":\"test\",\"timeLeft\":0}}"));

            Assert.True(Tick(() => _sites.Status == LogicStatus.Busy));
            Assert.Equal(TokenValidity.Expired, _tokens.EntitlementTokensValidity);
        }

        [Fact]
        public void ALargeLoginGoesAsFragmentsAndItsTokensAreReplayedOnReconnect()
        {
            // The site is driven directly here, not through SitesLogic.
            var site = new VpnProxySite(_siteStatus.Sites.Single());
            _device.AttachSite(site);
            var random = new Random(5);
            // 150000 bytes give 200000 Base64 characters, which make the login large enough to go
            // as fragments. The fixed seed gives the same pad on every run.
            var pad = Convert.ToBase64String(Enumerable.Range(0, 150000).Select(_ => (byte) random.Next(256)).ToArray());
            var login = new JObject
            {
                ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "login",
                ["params"] = new JObject
                {
                    ["claimsToken"] = _tokens.ClaimsToken.Token, ["entitlementToken"] = _tokens.AuthorizationData.Tokens.Single().Raw,
                    ["untrustedClaimsToken"] = "", ["pad"] = pad
                }
            };
            Assert.True(site.Connect(_certificates.VpnCertificatePkcs12, _certificates.CaCertificate, _device));
            // The gateway is shared, so the count is compared against its value before this login.
            var before = _fixture.Gateway.LoggedInSessions;

            Assert.True(site.SendTo(login.ToString()));
            Assert.True(Wait(() => _fixture.Gateway.LoggedInSessions == before + 1));

            _fixture.Gateway.DropConnections();
            site.CloseTunnel();
            Assert.True(site.Connect(_certificates.VpnCertificatePkcs12, _certificates.CaCertificate, _device));
            // No login is sent after reconnecting. Reaching exactly 1 shows that the site itself
            // re-sent the tokens, since the drop closed every earlier session.
            Assert.True(Wait(() => _fixture.Gateway.LoggedInSessions == 1));
            site.CloseTunnel();
        }

        private static bool Wait(Func<bool> done)
        {
            // Unlike Tick, this does not drive the logic. It only polls, for up to 10 s, and gives
            // false on timeout.
            return SpinWait.SpinUntil(done, 10000);
        }
    }
}
