using System;
using System.IO;
using System.Linq;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Tokens;
using Stubs.Servers.Controller;
using Xunit;
using ControllerApi = Shared.Client.Logic.Components.Controller.ControllerApi;

namespace Security.Tests
{
    public class LoginTests : IClassFixture<ControllerStandInFixture>, IDisposable
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
        /// <summary>
        /// The Guid keeps settings and secure storage apart across tests and runs.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "login-tests-" + Guid.NewGuid());
        private readonly ActionCenter _actionCenter = new ActionCenter();
        private readonly ControllerStandIn _standIn;
        private readonly AppConfiguration _app;
        private readonly ControllerApi _api;
        private readonly LoginLogicFactory _factory;
        private readonly SystemInformationProvider _system;
        private LoginData _data;

        public LoginTests(ControllerStandInFixture fixture)
        {
            _standIn = fixture.StandIn;
            _app = new AppConfiguration(_folder);
            var certificates = new CertificateProvider(_app.SecureStorage);
            _system = new SystemInformationProvider(_app.SettingsManager);
            _api = new ControllerApi(_app.SecureStorage, certificates, new TokenProvider(), new UntrustedClaimsHandler(_system), 5);
            _factory = new LoginLogicFactory(_api, _actionCenter, new ProviderHandlerFactory(), _app.SettingsManager,
                certificates, _app.SecureStorage);
        }

        public void Dispose()
        {
            _api.CleanUp();
            // The recursive delete removes the settings and stored secrets the test wrote.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Host and port without a scheme, the form a user types into the address screen.
        /// </summary>
        private string Host => _standIn.Url.Authority;

        private LoginLogic Start(bool autoLogin, string mimeUrl = null)
        {
            _data = new LoginData(_system.DeviceInfo);
            return _factory.Create(_data, autoLogin, mimeUrl);
        }

        // Processes until a pending screen of type T passes the check.
        private T Next<T>(LoginLogic login, Func<T, bool> check = null) where T : IAction
        {
            var deadline = DateTime.UtcNow + Wait;
            while (DateTime.UtcNow < deadline)
            {
                // Process returns true only when the login has finished, so finishing before the
                // wanted screen appears fails the test.
                Assert.False(login.Process(null));
                // Without a check, any pending screen of type T is accepted.
                var screen = _actionCenter.GetPendingConsumerActions().OfType<T>().FirstOrDefault(check ?? (_ => true));
                if (screen != null)
                {
                    return screen;
                }
            }
            // Busy-polls without sleeping for up to 20 seconds, then names the missing screen.
            throw new TimeoutException("No " + typeof(T).Name);
        }

        private void Finish(LoginLogic login, bool withoutScreens = false)
        {
            var deadline = DateTime.UtcNow + Wait;
            while (!login.Process(null))
            {
                Assert.True(DateTime.UtcNow < deadline);
                // With withoutScreens, the test fails if any screen is pending on any pass, not
                // just at the end.
                Assert.False(withoutScreens && _actionCenter.GetPendingConsumerActions().Any());
            }
        }

        private static void Enter(ControllerUrlAction screen, string address)
        {
            screen.SubmitResponse(new LiveControllerUrlContract { InputtedControllerUrl = address });
        }

        [Fact]
        public void AWrongPasswordShowsTheCredentialsErrorAndAsksAgain()
        {
            var login = Start(false);
            Enter(Next<ControllerUrlAction>(login), Host);
            var providers = Next<IdentityProviderAction>(login);
            Assert.Equal("Local", providers.SelectListProvider.Name);
            providers.Submit("Nope");
            // The same providers screen stays pending with a validation error and is answered
            // again on the next line.
            Next<IdentityProviderAction>(login, screen => screen.ValidationError == I18NHelper.Localize("Login.UnknownProvider"));
            providers.Submit("Local");
            var credentials = Next<CredentialsLoginAction>(login);

            credentials.Submit("alice", "wrong", false);
            // The same credentials screen is reused, so its error message can be read from the
            // instance already held.
            Next<CredentialsLoginAction>(login, screen => ErrorMessage.HasError(screen.CredentialsErrorMessage));
            Assert.Equal("Authentication failed.", credentials.CredentialsErrorMessage.Message);
            // Passing true here is what the RememberMe assertion at the end checks.
            credentials.Submit("alice", "alice-pass", true);
            Finish(login);

            Assert.Empty(_actionCenter.GetPendingConsumerActions());
            Assert.Equal(("Local", Host), (_actionCenter.IdentityProviderName, _actionCenter.ControllerUrl.Authority));
            Assert.Equal("alice-pass", _app.SecureStorage.FetchCredentials().Password);
            Assert.True(((CredentialProvider) SelectedProviderSettings.GetSelectedProvider(_app.SettingsManager)).RememberMe);
        }

        [Fact]
        public void ABadOrUnreachableAddressShowsTheAddressErrorWithTheReason()
        {
            var login = Start(false);
            // An error passed into Process is expected to show on the address screen.
            Assert.False(login.Process(new ErrorMessage("Signed out.")));
            var screen = Next<ControllerUrlAction>(login);
            Assert.Equal("Signed out.", screen.ErrorMessage.Message);

            Enter(screen, "not an address");
            Next<ControllerUrlAction>(login, s => ErrorMessage.HasError(s.ControllerErrorMessage));
            Assert.Equal(I18NHelper.Localize("Login.InvalidControllerUrl"), screen.ControllerErrorMessage.Message);
            // A well-formed address where nothing is expected to listen. It must give the
            // connection error rather than the invalid-address error.
            Enter(screen, "127.0.0.1:1");
            Next<ControllerUrlAction>(login, s => s.ControllerErrorMessage?.Message == DisplayMessages.ControllerConnectionError);
            // A failed address is never saved to settings.
            Assert.Null(_app.SettingsManager.ControllerUrl);
        }

        [Fact]
        public void AutoSignInWithRememberedCredentialsShowsNoScreen()
        {
            // Address, provider with RememberMe, and credentials are all preset, so an automatic
            // login must finish without showing any screen.
            _app.SettingsManager.ControllerUrl = _standIn.Url.ToString();
            SelectedProviderSettings.SetSelectedProvider(_app.SettingsManager,
                new CredentialProvider { Id = ControllerStandInFixture.LocalId, Name = "Local", RememberMe = true });
            _app.SecureStorage.StoreCredentials(new Credentials("alice", "alice-pass"));

            var login = Start(true);
            Finish(login, withoutScreens: true);

            Assert.Equal("alice", ((CredentialProvider) _data.IdentityProvider).Credentials.Username);
            Assert.IsType<CredentialsHandler>(_data.Handler);
        }

        [Fact]
        public void ALinkWithAWrongFingerprintIsRefusedAndTheRightOneTrusted()
        {
            // The link ends in "caFingerprint=" so that each attempt can append its own
            // fingerprint.
            var link = "vpnclient://login?controllerUrl=" + Uri.EscapeDataString(_standIn.Url.ToString()) + "&caFingerprint=";
            // Same length as the 32-pair fingerprint built below, and expected to be refused.
            var login = Start(false, link + new string('0', 64));

            var screen = Next<ControllerUrlAction>(login, s => ErrorMessage.HasError(s.ControllerErrorMessage));
            Assert.Equal(I18NHelper.Localize("Login.CaFingerprintMismatch"), screen.ControllerErrorMessage.Message);
            // A refused CA certificate is not stored for the host.
            Assert.Null(_app.SecureStorage.FetchCaCertificate(_standIn.Url.Host));

            var fingerprint = string.Join(":", Enumerable.Range(0, 32).Select(i => _standIn.CaFingerprint.Substring(i * 2, 2).ToLowerInvariant()));
            login.RestartFromControllerUrl(link + fingerprint);
            Next<IdentityProviderAction>(login);
            // A successful restart removes the screen that showed the mismatch.
            Assert.False(_actionCenter.Exists(screen));
            Assert.Equal(_standIn.CaCertificatePem, _app.SecureStorage.FetchCaCertificate(_standIn.Url.Host));
        }
    }
}
