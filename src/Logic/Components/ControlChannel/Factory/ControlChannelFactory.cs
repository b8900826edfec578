using System;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory
{
    public class ControlChannelFactory : IControlChannelFactory
    {
        private readonly int _apiVersion;
        private readonly string _siteName;
        private readonly string _gatewayName;
        private readonly ITextMessageCommunicationFactory _tunCommunicationFactory;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly int _connectionTimeout;

        public ControlChannelFactory(int apiVersion,
                                     string siteName,
                                     string gatewayName,
                                     ITextMessageCommunicationFactory tunCommunicationFactory,
                                     IRemedyConsumer remedyConsumer,
                                     ISiteStatusProvider siteStatusProvider,
                                     ITokenProvider tokenProvider,
                                     ICertificateProvider certificateProvider,
                                     int connectionTimeout,
                                     Uri controlChannelUrl)
        {
            _apiVersion = apiVersion;
            _siteName = siteName;
            _gatewayName = gatewayName;
            _tunCommunicationFactory = tunCommunicationFactory;
            _remedyConsumer = remedyConsumer;
            _siteStatusProvider = siteStatusProvider;
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _connectionTimeout = connectionTimeout;
            ControlChannelUrl = controlChannelUrl;
        }

        public Uri ControlChannelUrl { get; }

        public void CleanUp()
        {
            throw new NotImplementedException();
        }

        public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
        {
            throw new NotImplementedException();
        }
    }
}
