using System;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Factory
{
    /// <summary>
    /// Wraps a control-channel client to report login state through the callback. It reports false
    /// when a login starts and when the client is disposed, and the actual result once a login
    /// completes.
    /// </summary>
    internal class LoginReportingClient : IControlChannelClient
    {
        private readonly IControlChannelClient _client;
        private readonly Action<bool> _report;

        public LoginReportingClient(IControlChannelClient client, Action<bool> report)
        {
            _client = client;
            _report = report;
        }

        public Connection Connection => _client.Connection;

        public IControlChannelRequestHandler<bool> BeginLogin(ClaimsToken claimsToken,
            UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken)
        {
            // Reports false first, so the state is logged out for the whole time the login is
            // pending.
            _report(false);
            return new Handler(_client.BeginLogin(claimsToken, untrustedClaimsToken, entitlementToken), _report);
        }

        /// <summary>
        /// Token updates are passed straight through and never change the reported state.
        /// </summary>
        public IControlChannelRequestHandler<bool> BeginUpdateTokens(ClaimsToken claimsToken,
            UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken)
        {
            return _client.BeginUpdateTokens(claimsToken, untrustedClaimsToken, entitlementToken);
        }

        public void Dispose()
        {
            // Reports false before disposing the inner client.
            _report(false);
            _client.Dispose();
        }

        /// <summary>
        /// Forwards to the inner handler and reports the login result when it is collected.
        /// </summary>
        private class Handler : IControlChannelRequestHandler<bool>
        {
            private readonly IControlChannelRequestHandler<bool> _handler;
            private readonly Action<bool> _report;

            public Handler(IControlChannelRequestHandler<bool> handler, Action<bool> report)
            {
                _handler = handler;
                _report = report;
            }

            public bool GetResult()
            {
                // Stays false if the inner GetResult throws, so the finally block reports a failed
                // login and the exception still propagates.
                var loggedIn = false;
                try
                {
                    loggedIn = _handler.GetResult();
                    return loggedIn;
                }
                finally
                {
                    _report(loggedIn);
                }
            }

            public bool ResultCollected()
            {
                return _handler.ResultCollected();
            }
        }
    }
}
