using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Remedy;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Tokens;
using Stubs.Servers.Controller;
using Stubs.Servers.Gateway;
using Xunit;
using ControllerApi = Shared.Client.Logic.Components.Controller.ControllerApi;

namespace Security.Tests
{
    /// <summary>
    /// Each test starts from a link that carries only the controller address, so login begins at
    /// the provider choice.
    /// </summary>
    public class SignInTests : IClassFixture<ControllerStandInFixture>, IDisposable
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "sign-in-tests-" + Guid.NewGuid());
        private readonly ActionCenter _actionCenter = new ActionCenter();
        private readonly TokenProvider _tokens = new TokenProvider();
        private readonly ControllerStandIn _standIn;
        private readonly ControllerApi _api;
        private readonly LoginLogic _login;
        private readonly LoginData _loginData;
        private readonly UntrustedClaimsHandler _claims;

        public SignInTests(ControllerStandInFixture fixture)
        {
            _standIn = fixture.StandIn;
            var app = new AppConfiguration(_folder);
            var certificates = new CertificateProvider(app.SecureStorage);
            var system = new SystemInformationProvider(app.SettingsManager);
            _claims = new UntrustedClaimsHandler(system);
            _api = new ControllerApi(app.SecureStorage, certificates, _tokens, _claims, 5);
            var link = "vpnclient://login?controllerUrl=" + Uri.EscapeDataString(_standIn.Url.ToString());
            _login = new LoginLogicFactory(_api, _actionCenter, new Browser(), app.SettingsManager, certificates, app.SecureStorage)
                .Create(_loginData = new LoginData(system.DeviceInfo), false, link);
        }

        public void Dispose()
        {
            _api.CleanUp();
            Directory.Delete(_folder, true);
        }

        // Plays the browser at the stand-in's SAML page.
        private class Browser : ProviderHandlerFactory
        {
            public override SamlHandler CreateSamlHandler(SamlProvider provider, IActionCenterProvider actionCenter)
            {
                return new BrowserSamlHandler(provider, actionCenter);
            }
        }

        private class BrowserSamlHandler : SamlHandler
        {
            public BrowserSamlHandler(SamlProvider provider, IActionCenterProvider actionCenter) : base(provider, actionCenter)
            {
            }

            protected override void OpenBrowserAndNavigate(string url)
            {
                using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
                var page = Post(http, url, "username=alice&password=alice-pass");
                var form = Regex.Match(page, "action=\"([^\"]+)\".*name=\"SAMLResponse\" value=\"([^\"]+)\"");
                Post(http, form.Groups[1].Value, "SAMLResponse=" + form.Groups[2].Value);
            }

            private static string Post(HttpClient http, string url, string form)
            {
                var content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
                // EnsureSuccessStatusCode throws on any non-success status, so a failed step fails
                // the test.
                return http.PostAsync(url, content).Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
            }
        }

        /// <summary>
        /// Busy-polls with no sleep, failing after 30 seconds.
        /// </summary>
        private static void Until(Func<bool> done)
        {
            var deadline = DateTime.UtcNow + Wait;
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline);
            }
        }

        // Processes, choosing the provider, until a screen T passes the check.
        private T Next<T>(string provider, Func<T, bool> check = null) where T : IAction
        {
            T screen = default;
            Until(() =>
            {
                Assert.False(_login.Process(null));
                var pending = _actionCenter.GetPendingConsumerActions();
                // Each pass answers any provider screen with the given name, so tests need no
                // separate step for it. SingleOrDefault throws if two provider screens are
                // pending.
                pending.OfType<IdentityProviderAction>().SingleOrDefault()?.Submit(provider);
                // Assigning inside the lambda carries the found screen out of the loop.
                return (screen = pending.OfType<T>().FirstOrDefault(check ?? (_ => true))) != null;
            });
            return screen;
        }

        private void Finish(string user)
        {
            Until(() => _login.Process(null));
            Assert.Equal(user, _tokens.ClaimsToken.Info.Username);
            Assert.Empty(_actionCenter.GetPendingConsumerActions());
        }

        [Fact]
        public void ACertificateOfTheUsersStoreSignsIn()
        {
            var issued = new StringWriter();
            Assert.True(ControllerConsole.Run(_standIn, "issue-certificate alice", issued));
            // The thumbprint is the last space-separated word of the console output.
            var thumbprint = issued.ToString().Trim().Split(' ').Last();
            // The store is opened read-write so the finally block can remove the issued
            // certificate from the current user's store even if the test fails.
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                var screen = Next<CertificateLoginAction>("Certificate");
                // Count is one past the last index, a choice that must give the
                // unusable-certificate error.
                screen.Submit(screen.Certificates.Count);
                Next<CertificateLoginAction>("Certificate", s => ErrorMessage.HasError(s.ErrorMessage));
                Assert.Equal(I18NHelper.Localize("Login.CertificateUnusable"), screen.ErrorMessage.Message);
                // FindIndex gives -1 if the issued certificate is not listed.
                screen.Submit(screen.Certificates.FindIndex(c => c.Id == thumbprint));
                Finish("alice");

                // Signed in by certificate: its password prompt and an OTP enrolment without a password.
                var remedies = new RemedyLogicFactory(_actionCenter, _api, _tokens, _claims, null).Create(_loginData);
                var before = _tokens.ClaimsToken.Info.TokenId;
                remedies.Consume(new RemedyEnterPassword("Confirm", new RemedyProperties("pw", _loginData.IdentityProvider.Id), "a1"));
                remedies.Consume(new RemedyOtp("Set up", new RemedyProperties("new", ControllerStandInFixture.LocalId), "a2"));
                // Runs one processing pass, then reads the single pending screen of type T.
                // SingleOrDefault throws if two are pending.
                T Pending<T>() { remedies.Process(null); return _actionCenter.GetPendingConsumerActions().OfType<T>().SingleOrDefault(); }
                Until(() => Pending<EnterPasswordCertificateAction>() != null);
                Pending<EnterPasswordCertificateAction>().Submit();
                Until(() => Pending<EnterPasswordCertificateAction>() == null);
                // Confirming the password must bring a new claims token.
                Assert.NotEqual(before, _tokens.ClaimsToken.Info.TokenId);
                // The code is entered only once the seed is shown and the OTP screen is no longer
                // busy.
                Until(() => Pending<OtpSeedInformationAction>() != null && !Pending<OtpAction>().Processing);
                Pending<OtpAction>().SubmitPin(Totp.Code(Pending<OtpSeedInformationAction>().Secret, DateTimeOffset.UtcNow));
                Until(() => Pending<OtpAction>() == null);
            }
            finally
            {
                store.RemoveRange(store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false));
            }
        }

        [Fact]
        public void ASamlResponsePostedToTheLocalListenerSignsIn()
        {
            Next<RenewSamlTokenAction>("Saml").Submit();
            Finish("alice");
        }

        [Fact]
        public void AFirstSignInEnrolsAnOtpAuthenticatorAndAWrongCodeAsksAgain()
        {
            Next<CredentialsLoginAction>("Local").Submit("carol", "carol-pass", false);
            var enrol = Next<OnBoardingOtpAction>("Local");
            // "abc" is never a valid code. The same enrol screen is resubmitted after the error
            // appears.
            enrol.Otp = "abc";
            enrol.Submit();
            Next<OnBoardingOtpAction>("Local", s => ErrorMessage.HasError(s.PinErrorMessage));
            enrol.Otp = Totp.Code(enrol.Secret, DateTimeOffset.UtcNow);
            enrol.Submit();
            Finish("carol");
        }

        [Fact]
        public void AnEnrolmentByPushWaitsForTheApprovalAndADenialAsksAgain()
        {
            _standIn.Config.Users.Add(new Stubs.Servers.UserConfig { Username = "dan", Password = "dan-pass", Sites = { "site1" }, OnboardOtp = true });
            ControllerConsole.Run(_standIn, "enable-push dan", TextWriter.Null);
            Next<CredentialsLoginAction>("Local").Submit("dan", "dan-pass", false);
            var enrol = Next<OnBoardingOtpAction>("Local");
            // Before any answer, the enrolment must already be in push mode and waiting.
            Assert.True(enrol.Push && enrol.WaitingPush);

            ControllerConsole.Run(_standIn, "deny-push dan", TextWriter.Null);
            Next<OnBoardingOtpAction>("Local", s => ErrorMessage.HasError(s.PinErrorMessage));
            ControllerConsole.Run(_standIn, "approve-push dan", TextWriter.Null);
            enrol.Submit();
            Finish("dan");
        }

        [Fact]
        public void AServiceModeClientSignsInWithoutScreensAfterAWrongPassword()
        {
            var site = _standIn.Config.Sites[0];
            using var gateway = GatewayStandIn.Start(_standIn, site, site.Gateways[0], 0);
            var folder = Directory.CreateDirectory(Path.Combine(_folder, "service")).FullName;
            // Binds port 0 to obtain a free port, writes it as uiPort, then releases it so the
            // service can bind it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            // Doubled braces become literal JSON braces, e.g. {"uiPort": 51234}.
            File.WriteAllText(Path.Combine(folder, "settings.json"), $"{{\"uiPort\": {((IPEndPoint) free.LocalEndpoint).Port}}}");
            free.Stop();
            using var service = Program.Build(folder);
            // A background thread does not keep the test process alive if the service hangs.
            var loop = new Thread(service.Run) { IsBackground = true };
            loop.Start();
            // Models arrive from the connection thread. BlockingCollection lets the test take them
            // safely from its own thread.
            var models = new BlockingCollection<LiveUiContract>();
            var channel = WebSocketTextMessageCommunication.ConnectAsync(service.Url).GetAwaiter().GetResult();
            var connection = ClientLiveConnector.Connect(new ClientLiveRpc { OnRootContractUpdated = models.Add }, channel, true);
            new Thread(connection.Start) { IsBackground = true }.Start();
            var client = new ClientLiveSender(connection);

            client.Ready();
            client.SetControllerUrl(_standIn.Url.Authority);
            client.Login("alice", "wrong", "Local");
            // Each TryTake waits up to 100 ms. Tasks arrive here as raw JObjects, so the error is
            // matched by its JSON field name.
            Until(() => models.TryTake(out var model, 100) &&
                        model.Tasks.Cast<JObject>().Any(task => (string) task["credentialsErrorMessage"] == "Authentication failed."));
            client.Login("alice", "alice-pass", "Local");
            LiveAppStatusContract status = null;
            Until(() => (status = client.GetAppStatus()).IsComplete);
            Assert.Equal("connected", status.StateName);
            Assert.Single(status.EntitlementTokens.Tokens);
            Assert.NotNull(status.ClaimsToken.Tokens);

            client.Exit();
            // Exit must end the service loop within the 30-second wait.
            Assert.True(loop.Join(Wait));
        }
    }
}
