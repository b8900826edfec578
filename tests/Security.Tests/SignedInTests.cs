using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Remedy;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserApproval;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Tokens;
using Shared.Utility.Version;
using Stubs.Servers;
using Stubs.Servers.Controller;
using Xunit;
using ControllerApi = Shared.Client.Logic.Components.Controller.ControllerApi;

namespace Security.Tests
{
    public sealed class SignedInFixture : IDisposable
    {
        public ControllerStandIn StandIn { get; }

        public SignedInFixture()
        {
            var config = ControllerStandInFixture.Config(4);
            // One minute sets the 60-second idle window checked in the idle sign-out test.
            config.Controller.InactivityTimeoutMinutes = 1;
            config.Users.Add(new UserConfig { Username = "pat", Password = "pat-pass", Sites = { "site1" } });
            config.Users.Add(new UserConfig { Username = "eve", Password = "eve-pass", Sites = { "site1" } });
            StandIn = ControllerStandIn.Start(config, 0);
            StandIn.SecondFactors.EnablePush("pat");
        }

        public void Dispose() => StandIn.Dispose();
    }

    public class SignedInTests : IClassFixture<SignedInFixture>, IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "signed-in-" + Guid.NewGuid());
        private readonly TokenProvider _tokens = new TokenProvider();
        private readonly ActionCenter _actionCenter = new ActionCenter();
        private readonly ControllerStandIn _standIn;
        private readonly AppConfiguration _app;
        private readonly CertificateProvider _certificates;
        private readonly UntrustedClaimsHandler _claims;
        private readonly ControllerApi _api;
        private readonly LoginData _login;

        public SignedInTests(SignedInFixture fixture)
        {
            _standIn = fixture.StandIn;
            _app = new AppConfiguration(_folder);
            _certificates = new CertificateProvider(_app.SecureStorage);
            var system = new SystemInformationProvider(_app.SettingsManager);
            _claims = new UntrustedClaimsHandler(system);
            _api = new ControllerApi(_app.SecureStorage, _certificates, _tokens, _claims, 5);
            _login = new LoginData(system.DeviceInfo) { ControllerUrl = new ControllerUrl(_standIn.Url) };
            _certificates.UseController(_login.ControllerUrl);
            _certificates.CaCertificate = _api.CoreApi.GetCaCertificate(_login.ControllerUrl);
            _api.ReinitializeFetcher(_login.ControllerUrl, 4);
        }

        public void Dispose()
        {
            _api.CleanUp();
            Directory.Delete(_folder, true);
        }

        private void SignIn(string user)
        {
            var provider = (CredentialProvider) _api.RetrieveProviderNames(_login.ControllerUrl).Single(p => p.Name == "Local");
            provider.Credentials = new Credentials(user, user + "-pass");
            _login.IdentityProvider = provider;
            _api.UpdateClaimsToken(_login.DeviceInfo, provider);
            _api.UpdateEntitlementTokens();
        }

        private ActionLifeCycleLogic Remedies()
        {
            return new RemedyLogicFactory(_actionCenter, _api, _tokens, _claims, null).Create(_login);
        }

        /// <summary>
        /// Passes the current time to tick every 20 ms, failing after 15 seconds.
        /// </summary>
        private static void Until(Func<bool> done, System.Action<Time> tick)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "timed out");
                tick(Time.GetTimeInSecondsSinceStart());
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// SingleOrDefault throws if two screens of the same type are pending.
        /// </summary>
        private T Pending<T>() => _actionCenter.GetPendingConsumerActions().OfType<T>().SingleOrDefault();

        [Fact]
        public void AnOtpPromptEnrolsTheUserAndOnlyTheRightPinGivesANewClaimsToken()
        {
            SignIn("alice");
            var before = _tokens.ClaimsToken.Info.TokenId;
            var remedies = Remedies();
            var prompt = new RemedyOtp("Enter your code", new RemedyProperties("-vpn", ControllerStandInFixture.LocalId), "otp-1");
            remedies.Consume(prompt);
            // The prompt is consumed twice. Pending<OtpAction> would throw if that produced two
            // screens.
            remedies.Consume(prompt);

            Until(() => Pending<OtpSeedInformationAction>() != null && !Pending<OtpAction>().Processing, remedies.Process);
            var otp = Pending<OtpAction>();
            otp.SubmitPin("abc");
            Until(() => ErrorMessage.HasError(otp.ErrorMessage), remedies.Process);
            // A wrong PIN must leave the claims token unchanged.
            Assert.Equal(before, _tokens.ClaimsToken.Info.TokenId);

            otp.SubmitPin(Totp.Code(Pending<OtpSeedInformationAction>().Secret, DateTimeOffset.UtcNow));
            Until(() => Pending<OtpAction>() == null, remedies.Process);
            Assert.NotEqual(before, _tokens.ClaimsToken.Info.TokenId);

            var seed = Pending<OtpSeedInformationAction>();
            // An empty JSON object converted to the seed screen's contract type acknowledges it.
            seed.SubmitResponse(new Newtonsoft.Json.Linq.JObject().ToObject(seed.ContractType) as LiveActionContract);
            Until(() => Pending<OtpSeedInformationAction>() == null, remedies.Process);
        }

        [Fact]
        public void APushApprovedFromTheControllerConsoleSatisfiesTheOtpPrompt()
        {
            SignIn("pat");
            var before = _tokens.ClaimsToken.Info.TokenId;
            var remedies = Remedies();
            remedies.Consume(new RemedyOtp("Approve the push", new RemedyProperties("", ControllerStandInFixture.LocalId), "otp-2"));
            // The push is approved only once the screen shows push mode, so the approval answers a
            // request that is pending.
            Until(() => Pending<OtpAction>()?.Push == true, remedies.Process);

            ControllerConsole.Run(_standIn, "approve-push pat", TextWriter.Null);

            Until(() => Pending<OtpAction>() == null, remedies.Process);
            Assert.NotEqual(before, _tokens.ClaimsToken.Info.TokenId);
        }

        [Fact]
        public void AReasonBecomesADeviceClaimAndTheTokensAreSentAgain()
        {
            SignIn("alice");
            var announced = 0;
            _tokens.OnClaimsTokenUpdated += token => announced++;
            var remedies = Remedies();
            remedies.Consume(new RemedyReason("Why?", new RemedyProperties("reason-ssh", Guid.Empty), "reason-1"));
            remedies.Process(null);

            Pending<ReasonAction>().SubmitReason("maintenance");
            remedies.Process(null);

            Assert.Null(Pending<ReasonAction>());
            Assert.Equal("maintenance", _claims.UntrustedClaimsToken.Claims["reason-ssh"]);
            // Submitting the reason must announce exactly one claims-token update.
            Assert.Equal(1, announced);
        }

        [Fact]
        public void MessagesStayUntilAcknowledged()
        {
            // No sign-in is done here; the messages need no token.
            var remedies = Remedies();
            remedies.Consume(new RemedyDisplayMessage("Site maintenance tonight", "message-1"));
            remedies.Consume(new System.Collections.Generic.List<IConsumable>
            {
                new MotdConsumable("Welcome"), new PasswordWarningConsumable("Change your password", new DateTime(2030, 1, 2))
            });
            remedies.Process(null);

            var messages = _actionCenter.GetPendingConsumerActions().OfType<DisplayMessageAction>().Select(m => m.Message).ToList();
            // The password warning is listed as a plain message with its expiry date as
            // yyyy-MM-dd. The message of the day is a separate screen type.
            Assert.Equal(new[] { "Site maintenance tonight", "Change your password (expires 2030-01-02)" }, messages);
            Pending<MessageOfTheDayAction>().Submit();
            remedies.Process(null);
            Assert.Null(Pending<MessageOfTheDayAction>());
            // After the message of the day is acknowledged, the other two messages remain.
            Assert.Equal(2, _actionCenter.GetPendingConsumerActions().Count);
        }

        [Fact]
        public void AnEnteredPasswordIsCheckedByTheController()
        {
            SignIn("alice");
            var before = _tokens.ClaimsToken.Info.TokenId;
            var remedies = Remedies();
            remedies.Consume(new RemedyEnterPassword("Password again", new RemedyProperties("-db", ControllerStandInFixture.LocalId), "pw-1"));
            remedies.Process(null);
            var action = Pending<EnterPasswordCredentialsAction>();

            action.SubmitPassword("wrong");
            Until(() => ErrorMessage.HasError(action.ErrorMessage), remedies.Process);
            Assert.Equal(I18NHelper.Localize("Error.InvalidPassword"), action.ErrorMessage.Message);
            action.SubmitPassword("alice-pass");
            Until(() => Pending<EnterPasswordCredentialsAction>() == null, remedies.Process);

            Assert.NotEqual(before, _tokens.ClaimsToken.Info.TokenId);
        }

        [Fact]
        public void ATokenRenewalNotificationIsAnsweredBeforeTheTokenRunsOut()
        {
            SignIn("alice");
            var logic = new ControllerLogicFactory(_api, _tokens, _certificates, _app.SecureStorage).Create(_login);
            var first = _tokens.ClaimsToken.Info;
            var entitlements = _tokens.AuthorizationData;
            logic.Process(Time.GetTimeInSecondsSinceStart());

            _tokens.UpdateTokenId(first.TokenId, 10);

            // The controller logic's Process calls must bring a new claims token id, new
            // entitlements and the next CA certificate.
            Until(() => _tokens.ClaimsToken.Info.TokenId != first.TokenId && _tokens.AuthorizationData != entitlements &&
                        _app.SecureStorage.FetchNextCaCertificate(_login.ControllerUrl.Url.Host) != null, logic.Process);
            Assert.Equal("alice", _tokens.ClaimsToken.Info.Username);
            // The renewed token must run for more than 30 more minutes.
            Assert.True(_tokens.ClaimsToken.Info.Expires > DateTime.UtcNow.AddMinutes(30));
            Assert.Equal(_standIn.NextCaCertificatePem, _app.SecureStorage.FetchNextCaCertificate(_login.ControllerUrl.Url.Host));
        }

        [Fact]
        public void ARemovedSessionSignsOutOnceRenewalIsRefused()
        {
            SignIn("eve");
            var logic = new ControllerLogicFactory(_api, _tokens, _certificates, _app.SecureStorage).Create(_login);
            string message = null;
            logic.OnLogout += (removeCredentials, error) => message = error.Message;

            ControllerConsole.Run(_standIn, "remove-session eve", TextWriter.Null);
            _tokens.UpdateTokenId(_tokens.ClaimsToken.Info.TokenId, 0);

            Until(() => message != null, logic.Process);
            Assert.Contains("removed", message);
        }

        [Fact]
        public void IdleSignOutFollowsTheControllersTimeoutAndUiRequestsPostponeIt()
        {
            SignIn("alice");
            var idle = new ClientIdleLogicFactory(_api, _actionCenter).Create();
            var triggered = 0;
            idle.OnTrigger += () => triggered++;

            idle.Process(new Time(0));
            _actionCenter.Ready();
            idle.Process(new Time(50));
            idle.Process(new Time(100));
            Assert.Equal(0, triggered);
            // Ready is seen as UI activity at the pass at 50. With the fixture's one-minute
            // timeout, sign-out is due after 110, so 100 stays quiet and 111 triggers. The pass at
            // 500 must not trigger again.
            idle.Process(new Time(111));
            idle.Process(new Time(500));
            Assert.Equal(1, triggered);
        }

        [Fact]
        public void AnOfferedUpdateIsShownOnceAndDownloadedOnConfirm()
        {
            var port = FreePort();
            using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
            server.Start();
            // Answers a single request with three bytes, so only one download can succeed.
            server.BeginGetContext(result =>
            {
                var context = server.EndGetContext(result);
                context.Response.OutputStream.Write(new byte[] { 1, 2, 3 });
                context.Response.Close();
            }, null);
            var url = $"http://127.0.0.1:{port}/client-2.0.pkg";
            var updates = new VersionUpdateLogic(_actionCenter, _app.SettingsManager, new PlatformTools(), _folder);

            updates.TriggerVersionUpdate(url);
            updates.TriggerVersionUpdate(url);
            // Offering the same URL twice must show only one screen.
            Assert.Single(_actionCenter.GetPendingConsumerActions());
            Assert.True(_actionCenter.HasPendingVersionUpdate);

            updates.ConfirmVersionUpdate();
            updates.Download.Wait();

            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(_folder, "updates", "client-2.0.pkg")));
            Assert.Equal(NewClientUpdateState.Installing, Pending<NewClientUpdateAction>().UpdateState);
            // While the update installs, the current version is stored as pending. A different
            // stored version such as "0.9" then reads as finished and clears it.
            Assert.Equal(ApplicationVersion.Current().Version, _app.SettingsManager.PendingVersionUpdate);

            _app.SettingsManager.PendingVersionUpdate = "0.9";
            updates.CheckPostUpgrade();
            Assert.Equal(NewClientUpdateState.Finished, Pending<NewClientUpdateAction>().UpdateState);
            Assert.Null(_app.SettingsManager.PendingVersionUpdate);
            Assert.False(_actionCenter.HasPendingVersionUpdate);
        }

        [Fact]
        public void UserApprovalIsAskedUntilGivenAndKept()
        {
            new UserApprovalLogic(_actionCenter, _app.SettingsManager).ShowUserApprovalIfNeeded();
            Pending<UserApprovalAction>().Submit();

            // A fresh manager reading the test folder's settings.json sees the approval only if it
            // was written to disk.
            var settings = new SettingsManager(Path.Combine(_folder, "settings.json"));
            new UserApprovalLogic(_actionCenter, settings).ShowUserApprovalIfNeeded();
            Assert.True(settings.HasUserApproval);
            Assert.Empty(_actionCenter.GetPendingConsumerActions());
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
