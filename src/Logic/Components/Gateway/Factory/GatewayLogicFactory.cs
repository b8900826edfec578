/*
 * Builds the runtime object for one gateway of one site. It finds that gateway in the token
 * provider's current authorization data and creates a ControlChannelFactory from the site's API
 * version, the gateway's control channel URL and the services held here. It then passes that
 * factory and a new backoff timeout into a new GatewayLogic. The services given to the constructor
 * are stored once and shared by every GatewayLogic this factory creates. Each call makes its own
 * control channel factory and timeout.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Gateway.Factory
{
    public class GatewayLogicFactory : IGatewayLogicFactory
    {
        private readonly ITextMessageCommunicationFactory _tunCommunicationFactory;
        private readonly TimeoutSettings _timeoutSettings;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsTokenConsumer _untrustedTokenConsumer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ICertificateProvider _certificateProvider;

        public GatewayLogicFactory(ITextMessageCommunicationFactory tunCommunicationFactory,
                                   TimeoutSettings timeoutSettings,
                                   ITokenProvider tokenProvider,
                                   IUntrustedClaimsTokenConsumer untrustedTokenConsumer,
                                   ICertificateProvider certificateProvider,
                                   ISiteStatusProvider siteStatusProvider,
                                   IRemedyConsumer remedyConsumer)
        {
            _tunCommunicationFactory = tunCommunicationFactory;
            _timeoutSettings = timeoutSettings;
            _tokenProvider = tokenProvider;
            _untrustedTokenConsumer = untrustedTokenConsumer;
            _siteStatusProvider = siteStatusProvider;
            _remedyConsumer = remedyConsumer;
            _certificateProvider = certificateProvider;
        }

        /// <summary>
        /// Returns null when there is no authorization data, no entitlement token whose site name
        /// equals siteName, or no gateway named gatewayName in that token, so callers must check
        /// the result. If names repeat, the first element that Find matches is used.
        /// </summary>
        public IGatewayLogic CreateGatewayLogic(int protocolVersion,
                                                string siteName,
                                                string gatewayName)
        {
            // If AuthorizationData is null, the null-conditional access yields a null token
            // instead of throwing.
            var entitlementToken = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteName);
            var gatewayInfo = entitlementToken?.SiteInfo.Gateways.Find(gateway => gateway.Name == gatewayName);

            // One check covers both lookups: a null entitlementToken also leaves gatewayInfo null
            // through the conditional access above, so entitlementToken is non-null past this
            // point.
            if (gatewayInfo == null)
            {
                return null;
            }

            // The API version comes from the matched site's entitlement token and the URL from the
            // matched gateway, so this channel factory serves only this site and gateway.
            IControlChannelFactory controlChannelFactory = new ControlChannelFactory(entitlementToken.SiteInfo.ApiVersion,
                                                                                     siteName,
                                                                                     gatewayName,
                                                                                     _tunCommunicationFactory,
                                                                                     _remedyConsumer,
                                                                                     _siteStatusProvider,
                                                                                     _tokenProvider,
                                                                                     _certificateProvider,
                                                                                     _timeoutSettings.ConnectionTimeout,
                                                                                     gatewayInfo.ControlChannelUrl);

            // The reconnect timeout comes from the static TimeoutSettings helper; the injected
            // settings instance supplies only the connection timeout passed above.
            var tunnelReconnectTimeout = TimeoutSettings.CreateBackoffTimeout();

            return new GatewayLogic(siteName, gatewayName, controlChannelFactory, _tokenProvider, _untrustedTokenConsumer, tunnelReconnectTimeout);
        }
    }
}
