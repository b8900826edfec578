using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Http.Exceptions;
using Stubs.Servers;
using Stubs.Servers.Controller;
using Xunit;
using ControllerApi = Shared.Client.Logic.Components.Controller.ControllerApi;

namespace Security.Tests
{
    public sealed class ControllerStandInFixture : IDisposable
    {
        /// <summary>
        /// This is static so that every Config call gives the "Local" provider the same id. Tests
        /// refer to the provider by this id without first fetching the provider list.
        /// </summary>
        public static readonly Guid LocalId = Guid.NewGuid();

        // An older controller: the client's API version 4 is answered with "use 3".
        public ControllerStandIn StandIn { get; } = ControllerStandIn.Start(Config(3), 0);

        public static StubsConfig Config(int maxApiVersion)
        {
            var config = new StubsConfig { Controller = { MaxApiVersion = maxApiVersion, MessageOfTheDay = "Welcome" } };
            config.IdentityProviders.Add(new IdentityProviderConfig { Id = LocalId, Name = "Local", Type = "credentials", Default = true });
            config.IdentityProviders.Add(new IdentityProviderConfig { Id = Guid.NewGuid(), Name = "Saml", Type = "saml" });
            config.IdentityProviders.Add(new IdentityProviderConfig { Id = Guid.NewGuid(), Name = "Certificate", Type = "certificate" });
            config.Users.Add(new UserConfig { Username = "alice", Password = "alice-pass", FirstName = "Alice", LastName = "Example", Sites = { "site1" } });
            config.Users.Add(new UserConfig { Username = "carol", Password = "carol-pass", Sites = { "site1" }, OnboardOtp = true });
            // Port 9443 stays in the config only while no GatewayStandIn is started for it.
            // GatewayStandIn.Start writes the port it actually bound back into this GatewayConfig.
            config.Sites.Add(new SiteConfig { Name = "site1", Routes = { "192.0.2.0/24" }, Entitlements = { new JsonObject { ["displayName"] = "Web servers" } }, Gateways = { new GatewayConfig { Name = "gw1", Port = 9443 } } });
            config.DeviceClaims.OnDemand.Add("hostname");
            // The device claims test expects "Linux" from this script. So that assertion holds
            // only where "uname -s" prints Linux.
            config.DeviceClaims.Scripts.Add(new DeviceScriptConfig { Name = "os-release", Content = "uname -s" });
            return config;
        }

        public void Dispose()
        {
            StandIn.Dispose();
        }
    }

    public class ControllerApiTests : IClassFixture<ControllerStandInFixture>, IDisposable
    {
        /// <summary>
        /// A new Guid per instance gives each test its own secure storage and settings. Dispose
        /// deletes the folder recursively.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "controller-tests-" + Guid.NewGuid());
        private readonly TokenProvider _tokens = new TokenProvider();
        private AppConfiguration _app;
        private CertificateProvider _certificates;
        private SystemInformationProvider _system;
        private UntrustedClaimsHandler _claims;
        private ControllerApi _api;
        private ControllerUrl _url;

        public ControllerApiTests(ControllerStandInFixture fixture)
        {
            Connect(fixture.StandIn);
        }

        public void Dispose()
        {
            _api.CleanUp();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The client asks for API version 4. Against the shared fixture, whose maximum is 3, the
        /// first versioned call therefore fails with ControllerApiVersionIncompatibleException.
        /// </summary>
        private void Connect(ControllerStandIn standIn)
        {
            _app = new AppConfiguration(_folder);
            _certificates = new CertificateProvider(_app.SecureStorage);
            _system = new SystemInformationProvider(_app.SettingsManager);
            _claims = new UntrustedClaimsHandler(_system);
            _api = new ControllerApi(_app.SecureStorage, _certificates, _tokens, _claims, 5);
            _url = new ControllerUrl(standIn.Url);
            _certificates.UseController(_url);
            _certificates.CaCertificate = _api.CoreApi.GetCaCertificate(_url);
            _api.ReinitializeFetcher(_url, 4);
        }

        /// <summary>
        /// The provider is taken from the controller's own list, so it carries the id and type the
        /// controller gave it.
        /// </summary>
        private CredentialProvider Local(string username)
        {
            var provider = (CredentialProvider) _api.RetrieveProviderNames(_url).Single(p => p.Name == "Local");
            provider.Credentials = new Credentials(username, username + "-pass");
            return provider;
        }

        [Fact]
        public void ProvidersAreListedAtTheControllersOlderApiVersion()
        {
            // This provider is built by hand from LocalId so that the first call happens before
            // any provider list has been fetched at the older version.
            var local = new CredentialProvider { Id = ControllerStandInFixture.LocalId, Credentials = new Credentials("alice", "alice-pass") };
            var error = Assert.Throws<ControllerApiVersionIncompatibleException>(() => _api.UpdateClaimsToken(_system.DeviceInfo, local));
            Assert.Equal(3, error.MaxVersion);

            var providers = _api.RetrieveProviderNames(_url);

            Assert.Equal(new[] { "Local", "Saml", "Certificate" }, providers.Select(p => p.Name));
            Assert.IsType<CredentialProvider>(providers[0]);
            Assert.EndsWith("/saml", ((SamlProvider) providers[1]).RedirectUrl);
            Assert.Equal("Local", _api.FetchIdentityProviderById(ControllerStandInFixture.LocalId).Name);
            // The same sign-in that threw above must now succeed, once the provider list has been
            // fetched.
            _api.UpdateClaimsToken(_system.DeviceInfo, local);
            Assert.Equal("alice", _tokens.ClaimsToken.Info.Username);
        }

        [Fact]
        public void SignInGivesTheUsersNamesAndAnswersTheDeviceClaims()
        {
            _api.UpdateClaimsToken(_system.DeviceInfo, Local("alice"));

            var info = _tokens.ClaimsToken.Info;
            Assert.Equal(("Alice", "Example", "CN=alice"), (info.FirstName, info.LastName, info.DistinguishedName));
            Assert.Equal(TokenValidity.Valid, _tokens.ClaimsTokenValidity);
            // The hostname claim is requested on demand in Config and must match this machine's
            // DNS host name.
            Assert.Equal(Dns.GetHostName(), _claims.UntrustedClaimsToken.Claims["hostname"]);
            Assert.Equal("Linux", _claims.UntrustedClaimsToken.Claims["os-release"]);
        }

        [Fact]
        public void AWrongPasswordIsRejected()
        {
            var provider = Local("alice");
            provider.Credentials = new Credentials("alice", "wrong");

            var error = Assert.Throws<HttpException>(() => _api.UpdateClaimsToken(_system.DeviceInfo, provider));

            Assert.Equal(401, error.StatusCode);
            // A rejected sign-in (401) must leave no claims token behind.
            Assert.Null(_tokens.ClaimsToken);
        }

        [Fact]
        public void TheOnBoardingCookieIsStoredAndSentBack()
        {
            var device = _system.DeviceInfo;
            var provider = Local("carol");
            // carol has OnboardOtp set, so her first sign-in is refused with an OTP message
            // instead of a token.
            Assert.NotNull(Assert.Throws<OnBoardingOtpException>(() => _api.UpdateClaimsToken(device, provider)).OtpMessage);

            var seed = _api.InitializeOnBoardingOtpSeed(_url, device, provider);
            var response = _api.CoreApi.OnBoardWithOtp(provider, device, Totp.Code(seed.Secret, DateTimeOffset.UtcNow), null, 0);
            // The same key is used both to store and to fetch the cookie. If the arguments differ,
            // the lookup misses.
            var key = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificates.CaCertificate, provider, device, true);
            _api.HandlePostAuthentication(response, key);
            Assert.Equal(response.OnBoardingCookie, _app.SecureStorage.FetchOnBoardingCookie(key));
            // The secure storage file must be readable and writable by the owner only.
            // File.GetUnixFileMode throws on Windows, so this test runs only on Unix-like systems.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(_folder, "secure-storage.json")));

            // This second sign-in works without a new OTP only because the stored cookie is sent
            // back.
            _api.UpdateClaimsToken(device, provider);
            Assert.Equal("carol", _tokens.ClaimsToken.Info.Username);
        }

        [Fact]
        public void EntitlementTokensAreStoredPerSiteUntilTheirTimeIsUp()
        {
            _api.UpdateClaimsToken(_system.DeviceInfo, Local("alice"));

            Assert.Equal("Welcome", _api.UpdateEntitlementTokens().MessageOfTheDay);

            var token = _tokens.GetEntitlementToken("site1");
            Assert.Equal(9443, token.SiteInfo.Gateways.Single(g => g.Name == "gw1").ControlChannelUrl.Port);
            Assert.Equal(new[] { "192.0.2.0/24" }, token.SiteInfo.Site.Routes);
            Assert.Equal(TokenValidity.Valid, _tokens.EntitlementTokensValidity);
            // Setting the time left to 0 expires the token. After that, GetEntitlementToken gives
            // null and the overall validity becomes Expired.
            _tokens.UpdateTokenId(token.TokenId, 0);
            Assert.Null(_tokens.GetEntitlementToken("site1"));
            Assert.Equal(TokenValidity.Expired, _tokens.EntitlementTokensValidity);
        }

        [Fact]
        public void TheVpnCertificateChainsToTheCaAndIsReusedUntilAnUpdateIsForced()
        {
            _api.UpdateClaimsToken(_system.DeviceInfo, Local("alice"));
            // The storage name is derived from the controller URL and the user's distinguished
            // name. Another user or controller gives another entry.
            var name = ControllerCertificate.CreateCertificateStorageName(_url, "CN=alice");

            Assert.True(_api.UpdateVpnCertificate(_url));
            var first = _app.SecureStorage.FetchClientCertificate(name);
            // The PKCS#12 carries no password. The chain is built against the pinned controller CA
            // alone, with revocation not checked.
            using (var certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(first.Pkcs12), null))
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(X509Certificate2.CreateFromPem(_certificates.CaCertificate));
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                Assert.True(certificate.HasPrivateKey && chain.Build(certificate));
            }

            // A second update returns true but keeps the same certificate, because the Id is
            // unchanged. Only CertificationForceUpdate.VpnCert makes it issue a new one.
            Assert.True(_api.UpdateVpnCertificate(_url));
            Assert.Equal(first.Id, _app.SecureStorage.FetchClientCertificate(name).Id);
            _certificates.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            Assert.True(_api.UpdateVpnCertificate(_url));
            Assert.NotEqual(first.Id, _app.SecureStorage.FetchClientCertificate(name).Id);
        }

        [Fact]
        public void ARotatedCaFailsThePinUntilTheNextCaIsMigrated()
        {
            using (var standIn = ControllerStandIn.Start(ControllerStandInFixture.Config(4), 0))
            {
                Connect(standIn);
                _api.UpdateClaimsToken(_system.DeviceInfo, Local("alice"));
                // The next CA must be fetched and stored before the rotation. After the rotation,
                // the pinned old CA makes TLS fail with an IOException.
                var next = _api.CoreApi.GetNextCaCertificate(_tokens.ClaimsToken);
                _app.SecureStorage.StoreNextCaCertificate(_url.Url.Host, next);

                standIn.RotateToNextCa();
                _api.ReinitializeFetcher(_url, 4);

                Assert.Throws<IOException>(() => _api.RetrieveProviderNames(_url));
                // Migration promotes the stored next CA to the pinned one. With nothing left to
                // migrate, the second attempt gives false.
                Assert.True(_api.MigrateNextCaCertificate(_url));
                Assert.Equal(next, _app.SecureStorage.FetchCaCertificate(_url.Url.Host));
                // 3 is the number of identity providers in Config.
                Assert.Equal(3, _api.RetrieveProviderNames(_url).Count);
                Assert.False(_api.MigrateNextCaCertificate(_url));
            }
        }
    }
}
