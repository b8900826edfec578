using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Communication.JsonRpc;
using Shared.Communication.Rpc;
using Shared.Communication.SimpleSync;
using Xunit;

namespace Security.Tests
{
    public class UiConnectionTests : IDisposable
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly ActionCenter _actionCenter = new ActionCenter();
        private WebSocketTextMessageServer _server;

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void StartService(bool useLimitedRpc = false)
        {
            var liveApp = new LiveApp(_actionCenter, false, useLimitedRpc);
            _server = new WebSocketTextMessageServer(FreePort(), channel => liveApp.StartServiceConnection(channel));
            _server.Start();
        }

        private SimpleSyncConnection ConnectUi(ClientLiveRpc rpc)
        {
            var channel = WebSocketTextMessageCommunication.ConnectAsync(_server.Url).GetAwaiter().GetResult();
            var connection = ClientLiveConnector.Connect(rpc, channel, true);
            // A background thread cannot keep the test process alive after the test ends.
            new Thread(connection.Start) { IsBackground = true }.Start();
            return connection;
        }

        public void Dispose()
        {
            // A test can fail before a server is created.
            _server?.Dispose();
        }

        [Fact]
        public void AUiSignalsReadyAndAnswersAPushedTask()
        {
            StartService();
            var ready = new ManualResetEventSlim();
            _actionCenter.OnReady += ready.Set;
            var models = new BlockingCollection<LiveUiContract>();
            var rpc = new ClientLiveRpc { OnRootContractUpdated = models.Add };
            var sender = new ClientLiveSender(ConnectUi(rpc));

            sender.Ready();
            Assert.True(ready.Wait(Wait));

            var action = new ControllerUrlAction();
            var answered = new ManualResetEventSlim();
            action.OnUserInput += answered.Set;
            _actionCenter.RequestNewInput(action);
            LiveUiContract model;
            // A model update can arrive before the task is listed. Keep taking updates, each
            // bounded by Wait, until one carries a task.
            do
            {
                Assert.True(models.TryTake(out model, Wait));
            } while (model.Tasks.Count == 0);

            var task = (JObject) model.Tasks.Single();
            Assert.Equal("controllerUrl", (string) task["type"], StringComparer.OrdinalIgnoreCase);
            // The answer is matched to the task by its id.
            sender.SetTaskResult((string) task["id"], new JObject { ["inputtedControllerUrl"] = "vpn.example.com" });

            Assert.True(answered.Wait(Wait));
            // A URL given without a scheme comes back as https with a trailing slash.
            Assert.Equal("https://vpn.example.com/", action.ControllerUrl.ToString());
        }

        [Fact]
        public void OnlyTheMainConnectionMayShutDown()
        {
            StartService();
            var shutdowns = 0;
            _actionCenter.OnShutdown += () => Interlocked.Increment(ref shutdowns);
            var main = ConnectUi(new ClientLiveRpc { OnRootContractUpdated = _ => { } });
            // This request is made before the second connection exists, so the service hears from
            // this connection first.
            main.Request<object>("getStatus");
            var second = ConnectUi(new ClientLiveRpc { OnRootContractUpdated = _ => { } });

            var status = second.Request<JObject>("getStatus");
            // The second connection may still read the status, but shutdown is refused with code
            // -32001.
            var refused = Assert.Throws<RpcException>(() => second.Request<object>("shutdown"));
            main.Request<object>("shutdown");

            Assert.Equal("idle", (string) status["status"]);
            Assert.Equal(-32001, refused.RpcError.Code);
            // Only the main connection's shutdown reaches the action center.
            Assert.Equal(1, shutdowns);
        }

        [Fact]
        public void LimitedRpcMakesNoConnectionMain()
        {
            StartService(useLimitedRpc: true);
            var connection = ConnectUi(new ClientLiveRpc { OnRootContractUpdated = _ => { } });

            // With limited RPC, even the only connection may not call wipeData.
            Assert.Throws<RpcException>(() => connection.Request<object>("wipeData"));
        }

        [Fact]
        public void AnUnknownMethodIsAnsweredWithAnError()
        {
            StartService();
            var connection = ConnectUi(new ClientLiveRpc { OnRootContractUpdated = _ => { } });

            var error = Assert.Throws<RpcException>(() => connection.RequestWithObject<object>("noSuchMethod", "x"));

            // -32601 is the JSON-RPC "method not found" code.
            Assert.Equal(-32601, error.RpcError.Code);
        }

        [Fact]
        public void GatewayNotificationsReachTheirHandlersByName()
        {
            var service = new ControlChannelClientRpcService();
            var renewals = new BlockingCollection<TokenRenewal>();
            service.OnTokenRenewal += renewals.Add;
            var disconnected = new ManualResetEventSlim();
            // The service is wired directly to a JsonRpcConnection, with no UI layer in between.
            _server = new WebSocketTextMessageServer(FreePort(), channel =>
            {
                var connection = new JsonRpcConnection(service, channel);
                connection.OnDisconnected += disconnected.Set;
                Task.Run(connection.Start);
            });
            _server.Start();
            var gateway = WebSocketTextMessageCommunication.ConnectAsync(_server.Url).GetAwaiter().GetResult();

            // The notification has no id. "token-renewal" selects the handler, and timeLeft and id
            // fill TimeLeft and TokenId.
            gateway.SendAsync("{\"jsonrpc\":\"2.0\",\"method\":\"token-renewal\",\"params\":{\"timeLeft\":30,\"id\":\"t-1\"}}").Wait();

            Assert.True(renewals.TryTake(out var renewal, Wait));
            Assert.Equal("t-1", renewal.TokenId);
            Assert.Equal(30, renewal.TimeLeft);
            // Closing the socket from the gateway side must raise OnDisconnected.
            gateway.Close();
            Assert.True(disconnected.Wait(Wait));
        }
    }
}
