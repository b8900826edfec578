using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Remedy;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Sites
{
    public class SitesLogicFactory
    {
        private readonly ITextMessageCommunicationFactory _tunCommunicationFactory;
        private readonly TimeoutSettings _timeoutSettings;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsTokenConsumer _untrustedTokenConsumer;
        private readonly ICertificateProvider _certificateProvider;

        public SitesLogicFactory(ITextMessageCommunicationFactory tunCommunicationFactory,
                                 TimeoutSettings timeoutSettings,
                                 ITokenProvider tokenProvider,
                                 IUntrustedClaimsTokenConsumer untrustedTokenConsumer,
                                 ICertificateProvider certificateProvider)
        {
            _tunCommunicationFactory = tunCommunicationFactory;
            _timeoutSettings = timeoutSettings;
            _tokenProvider = tokenProvider;
            _untrustedTokenConsumer = untrustedTokenConsumer;
            _certificateProvider = certificateProvider;
        }

        /// <summary>
        /// Builds a separate GatewayLogicFactory for each SitesLogic, so the gateways share that
        /// call's site status and action lifecycle.
        /// </summary>
        public SitesLogic Create(SiteStatusProvider siteStatusProvider, ActionLifeCycleLogic actionLifeCycleLogic)
        {
            var gatewayLogicFactory = new GatewayLogicFactory(_tunCommunicationFactory, _timeoutSettings, _tokenProvider,
                _untrustedTokenConsumer, _certificateProvider, siteStatusProvider, actionLifeCycleLogic);
            return new SitesLogic(siteStatusProvider, gatewayLogicFactory);
        }
    }
}
