using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Stubs.Servers.Controller;
using Stubs.Servers.Gateway;
using Xunit;

namespace Security.Tests
{
    public class EndToEndTests : IDisposable
    {
        /// <summary>
        /// This bounds each call of Until as a whole, not each model read.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "end-to-end-" + Guid.NewGuid());
        private readonly BlockingCollection<LiveUiContract> _models = new BlockingCollection<LiveUiContract>();
        /// <summary>
        /// These are the ids of tasks already answered. A task still present in later models is
        /// answered only once.
        /// </summary>
        private readonly HashSet<string> _answered = new HashSet<string>();
        private ClientLiveSender _ui;

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        // Reads the pushed models and answers each new task that has an answer, until one passes.
        private LiveUiContract Until(Func<LiveUiContract, bool> check, Dictionary<string, JObject> answers)
        {
            var deadline = DateTime.UtcNow + Wait;
            while (true)
            {
                Assert.True(_models.TryTake(out var model, deadline - DateTime.UtcNow), "The model did not get there.");
                foreach (var task in model.Tasks.Cast<JObject>())
                {
                    if (answers.TryGetValue((string) task["type"], out var answer) && _answered.Add((string) task["id"]))
                    {
                        _ui.SetTaskResult((string) task["id"], answer);
                    }
                }
                // Answers go out before the check, so the returned model may hold tasks that have
                // already been answered.
                if (check(model))
                {
                    return model;
                }
            }
        }

        private static bool HasTask(LiveUiContract model, string type)
        {
            return model.Tasks.Cast<JObject>().Any(task => (string) task["type"] == type);
        }

        [Fact]
        public void AUiSignsInThroughTheStartsCompositionAndLogoutBringsTheAddressBack()
        {
            var config = ControllerStandInFixture.Config(4);
            using var controller = ControllerStandIn.Start(config, 0);
            // Port 0 lets the operating system choose the port. Start writes the chosen port into
            // config.Sites[0].Gateways[0].Port.
            using var gateway = GatewayStandIn.Start(controller, config.Sites[0], config.Sites[0].Gateways[0], 0);
            Directory.CreateDirectory(_folder);
            // Binding port 0 finds a free port for uiPort. The listener is stopped so that the
            // service can bind that port itself.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            File.WriteAllText(Path.Combine(_folder, "settings.json"), $"{{\"uiPort\": {((IPEndPoint) free.LocalEndpoint).Port}}}");
            free.Stop();
            using var service = Program.Build(_folder);
            var loop = new Thread(service.Run) { IsBackground = true };
            loop.Start();

            var channel = WebSocketTextMessageCommunication.ConnectAsync(service.Url).GetAwaiter().GetResult();
            var connection = ClientLiveConnector.Connect(new ClientLiveRpc { OnRootContractUpdated = _models.Add }, channel, true);
            new Thread(connection.Start) { IsBackground = true }.Start();
            _ui = new ClientLiveSender(connection);
            _ui.Ready();

            // These answers are keyed by task type. motd is left out on purpose, so Until keeps
            // waiting until that task appears and it can be checked.
            var answers = new Dictionary<string, JObject>
            {
                ["userApproval"] = new JObject(),
                ["controllerUrl"] = new JObject { ["inputtedControllerUrl"] = controller.Url.Authority },
                ["identityProvider"] = new JObject { ["selectedProvider"] = "Local" },
                ["credentials"] = new JObject { ["username"] = "alice", ["password"] = "alice-pass", ["rememberMe"] = true }
            };
            var connected = Until(model => model.Status == "connected" && HasTask(model, "motd"), answers);
            var motd = connected.Tasks.Cast<JObject>().Single(t => (string) t["type"] == "motd");
            Assert.Equal("Welcome", (string) motd["message"]);
            _ui.SetTaskResult((string) motd["id"], new JObject());
            // After the motd result is set, wait until a model no longer offers that task.
            Until(model => !HasTask(model, "motd"), answers);
            var site = (JObject) connected.Services.Single();
            Assert.Equal(("site1", true), ((string) site["name"], (bool) site["connected"]));
            Assert.Equal(("Alice Example", "Local"), (connected.User.Name, connected.IdentityProviderName));
            var entitlements = connected.Entitlements.Single();
            Assert.Equal(("Web servers", (string) site["gateway"]), (entitlements.Entitlements.Single().DisplayName, entitlements.ConnectedGateway));

            connection.RequestWithObject<object>("logout", "sessionExpired");
            // After a logout with a reason, the address task must show the parsed reason and keep
            // the controller address entered before.
            var address = Until(model => model.Status == "disconnected" && HasTask(model, "controllerUrl"), answers);
            var task = address.Tasks.Cast<JObject>().Single(t => (string) t["type"] == "controllerUrl");
            Assert.Equal(DisplayMessages.ParseReason("sessionExpired"), (string) task["errorMessage"]);
            Assert.Equal(controller.Url.Authority, (string) task["inputtedControllerUrl"]);
            connection.Request<object>("reinitializeConnections");

            connection.Request<object>("shutdown");
            // shutdown must end service.Run, or this join times out after Wait.
            Assert.True(loop.Join(Wait));
        }
    }
}
