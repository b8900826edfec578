using System;
using System.Runtime.InteropServices;
using Shared.Base.Stream;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Remedy;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.TunDriver;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserApproval;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Service.AppConnection;
using Shared.Client.Tokens;
using Shared.Proxy;

namespace Shared.Client.Service
{
    /// <summary>
    /// The start of the service: dotnet run --project src -- &lt;data folder&gt;.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Where the security key (FIDO2) answers; its stand-in is stubs/Fido2.
        /// </summary>
        private const int SecurityKeyPort = 29200;

        public static int Main(string[] args)
        {
            // Exactly one non-blank argument is accepted; anything else prints usage and exits
            // with code 2.
            if (args.Length != 1 || string.IsNullOrWhiteSpace(args[0]))
            {
                Console.Error.WriteLine("Usage: dotnet run --project src -- <data folder>");
                return 2;
            }

            // Usings dispose in reverse order: the signal handlers go first, then the service.
            using (var service = Build(args[0]))
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => Stop(signal, service)))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => Stop(signal, service)))
            {
                Console.WriteLine($"Listening for UIs on {service.Url}");
                service.Run();
            }

            return 0;
        }

        /// <summary>
        /// Ctrl+C and SIGTERM end the logic loop; Main then disposes the service and returns.
        /// </summary>
        private static void Stop(PosixSignalContext signal, RunningService service)
        {
            // Cancels the runtime's default termination; without it the process could end before
            // the service is disposed.
            signal.Cancel = true;
            service.Shutdown();
        }

        /// <summary>
        /// Builds the whole service on the data folder (settings.json, secure-storage.json) and
        /// starts listening for UIs on ws://127.0.0.1:&lt;uiPort of the settings&gt;/. The logic
        /// waits for a UI's ready before it signs in.
        /// </summary>
        public static RunningService Build(string dataFolder)
        {
            var appConfig = new AppConfiguration(dataFolder);
            var settings = appConfig.SettingsManager;
            var secureStorage = appConfig.SecureStorage;
            var timeouts = settings.TimeoutSettings;

            // One token provider, action center and certificate provider are shared by every
            // factory below, so all parts see the same tokens and certificates.
            var tokenProvider = new TokenProvider();
            var actionCenter = new ServiceActionCenter(tokenProvider);
            var certificateProvider = new CertificateProvider(secureStorage);
            var systemInformationProvider = new SystemInformationProvider(settings);
            var untrustedClaimsHandler = new UntrustedClaimsHandler(systemInformationProvider);
            var controllerApi = new ControllerApi(secureStorage, certificateProvider, tokenProvider,
                untrustedClaimsHandler, timeouts.ConnectionTimeout);

            // The same tunnel device feeds the tun driver, the sites logic and the site status
            // providers.
            var proxyTunDevice = new ProxyTunDevice();
            // Uses the same connection timeout as the controller API.
            var securityKey = new SecurityKeyClient(SecurityKeyPort, timeouts.ConnectionTimeout);
            var loginLogicFactory = new LoginLogicFactory(controllerApi, actionCenter, new ProviderHandlerFactory(),
                settings, certificateProvider, secureStorage, actionCenter.Configurator, securityKey);
            var tunDriverLogicFactory = new TunDriverLogicFactory(proxyTunDevice, certificateProvider);
            var remedyLogicFactory = new RemedyLogicFactory(actionCenter, controllerApi, tokenProvider,
                untrustedClaimsHandler, securityKey);
            var controllerLogicFactory = new ControllerLogicFactory(controllerApi, tokenProvider, certificateProvider,
                secureStorage);
            var sitesLogicFactory = new SitesLogicFactory(proxyTunDevice, timeouts, tokenProvider,
                untrustedClaimsHandler, certificateProvider);
            var siteStatusProviderFactory = new SiteStatusProviderFactory(tokenProvider, proxyTunDevice);
            var clientIdleLogicFactory = new ClientIdleLogicFactory(controllerApi, actionCenter);
            var userApprovalLogic = new UserApprovalLogic(actionCenter, settings);
            var versionUpdateLogic = new VersionUpdateLogic(actionCenter, settings,
                (PlatformTools) appConfig.PlatformTools, dataFolder);

            var businessLogic = new BusinessLogic(loginLogicFactory, tunDriverLogicFactory, remedyLogicFactory,
                controllerLogicFactory, sitesLogicFactory, siteStatusProviderFactory, clientIdleLogicFactory, appConfig,
                userApprovalLogic, versionUpdateLogic, tokenProvider, actionCenter, certificateProvider,
                systemInformationProvider, waitForReady: true);

            var liveApp = new LiveApp(actionCenter, quitOnConnectionLost: false);
            var listener = new WebSocketTextMessageServer(settings.UiPort,
                connection => liveApp.StartServiceConnection(connection));
            // Started last, after the business logic exists, so a connecting UI always finds it
            // built.
            listener.Start();
            return new RunningService(businessLogic, liveApp, actionCenter, listener);
        }
    }
}
