using System;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.JsonRpc;
using Shared.Utility.Thread;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Provider;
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
        private ControlChannelReceiver _receiver;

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
            _receiver?.Dispose();
            _receiver = null;
        }

        public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
        {
            var channel = _tunCommunicationFactory.Create(_siteName);
            var service = new ControlChannelClientRpcService();
            var rpc = new JsonRpcConnection(service, channel);
            var debugString = $"{_siteName}/{_gatewayName}";

            CleanUp();
            _receiver = new ControlChannelReceiver(debugString, service, _remedyConsumer, _tokenProvider);
            var client = new ControlChannelClient(rpc, service, _apiVersion);
            LongThread.Run(rpc.Start, "Control channel " + debugString);
            var statusProvider = _siteStatusProvider as SiteStatusProvider;
            return statusProvider == null
                ? (IControlChannelClient) client
                : new LoginReportingClient(client, loggedIn => statusProvider.ReportGatewayLogin(_siteName, _gatewayName, loggedIn));
        }
    }
}
