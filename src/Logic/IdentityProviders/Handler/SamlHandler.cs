/*
 * Renews a SAML login token. It starts a local HTTP listener on a fixed port, opens the provider's
 * redirect URL in the system browser, and stores the token posted back on the provider. With UI, a
 * RenewSamlTokenAction is queued, and each user submit restarts the listener and requeues the
 * action; without UI, listening starts at once. The done callback runs when the token arrives, or
 * when renewal cannot start because the provider is not a SamlProvider, the redirect is not http
 * or https, or the listener fails to start. The listener field is released by CleanUp,
 * CleanTokenRenewal and the token handler.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service;
using Shared.Client.Service.Common.Contracts;
using Shared.Communication.Rest.Server.Factory;
using Shared.Debug;
using Shared.Http.Server;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class SamlHandler : ProviderHandler
    {
        private readonly IActionCenterProvider _actionCenter;
        /// <summary>
        /// Only one listener can bind this port at a time, which is why an existing listener is
        /// disposed before listening again.
        /// </summary>
        private const int SamlPort = 29001;
        /// <summary>
        /// Set only when renewal runs with UI; DisplayErrorMessage does nothing while it is null.
        /// </summary>
        private IAction _action;
        private HttpServer _samlListener;

        public SamlHandler(SamlProvider provider, IActionCenterProvider actionCenter) : base(provider)
        {
            _actionCenter = actionCenter;
        }

        public override void CleanUp()
        {
            _actionCenter.RemoveRequest(_action);
            CleanUpSamlListener();
        }

        public override void CleanTokenRenewal()
        {
            CleanUpSamlListener();
        }

        private void CleanUpSamlListener()
        {
            _samlListener?.Dispose();
            _samlListener = null;
        }

        public override void RenewToken(int timeLeft, Action done, bool useUi = true)
        {
            if (!(Provider is SamlProvider samlProvider))
            {
                done();
                return;
            }

            // Only an absolute http or https URL passes, because the URL is later handed to the
            // shell as a file name to open.
            if (!Uri.TryCreate(samlProvider.RedirectUrl, UriKind.Absolute, out var url) ||
                (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
            {
                Log.Error($"SAML provider has redirected to a non-http string. Cancelling. Url: {samlProvider.RedirectUrl}");
                done();
                return;
            }

            if (useUi)
            {
                _action = new RenewSamlTokenAction(Provider.Name, timeLeft);
                // Each submit restarts listening, clears the old error and requeues the action so
                // it returns to waiting for input.
                _action.OnUserInput += () =>
                {
                    if (_samlListener != null)
                    {
                        CleanUpSamlListener();
                    }

                    ListenToken(samlProvider, done);
                    _action.ErrorMessage = null;
                    _actionCenter.RequestNewInput(_action);
                };
                _actionCenter.RequestNewInput(_action);
            }
            else
            {
                ListenToken(samlProvider, done);
            }
        }

        /// <summary>
        /// Errors are shown only through the UI action; in a renewal without UI they are dropped.
        /// </summary>
        public override void DisplayErrorMessage(ErrorMessage error)
        {
            if (_action != null)
            {
                _action.ErrorMessage = error;
                _actionCenter.RequestNewInput(_action);
            }
        }

        protected virtual void ListenToken(SamlProvider provider, Action done)
        {
            Log.Info("Starting HTTP Server to receive SAML token.");
            var samlService = new SamlService();

            // The token is stored on the provider before done runs, so done can read it; the
            // listener is released afterwards.
            samlService.OnSamlTokenReceived += (SamlTokenContract token) =>
            {
                Log.Info("Received SAML token. Will send it to controller.");
                Log.Debug("SAML Token received.");
                provider.Token = token.SAMLResponse;
                done();
                CleanUpSamlListener();
            };

            // A form-encoded server is used because the SAML response arrives as a posted form
            // field.
            var httpServer = RestServerFactory.CreateWwwFormRestServer(SamlPort, samlService);
            try
            {
                httpServer.Start();
                // The field is assigned only after Start succeeds, so a failed start never leaves
                // a dead listener in it.
                _samlListener = httpServer;
            }
            catch (SocketException e)
            {
                Log.Error($"SamlListener returned exception on start {e}, cleaning saml listeners");
                // The new server is disposed directly because it was never stored;
                // CleanUpSamlListener then releases any listener left from earlier.
                httpServer?.Dispose();
                CleanUpSamlListener();
                done();
                return;
            }

            Log.Info("Starting the browser to " + provider.RedirectUrl + ".");
            OpenBrowserAndNavigate(provider.RedirectUrl);
        }

        protected virtual void OpenBrowserAndNavigate(string url)
        {
            // UseShellExecute set to true makes the OS open the URL with its default handler,
            // normally the browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Password remedies for this provider get the SAML variant of the action, built with the
        /// provider's name.
        /// </summary>
        public override IRemedyAction CreateEnterPasswordAction(string message, RemedyProperties remedyProperties)
        {
            return new EnterPasswordSamlAction(Provider.Name, message, remedyProperties);
        }
    }
}
