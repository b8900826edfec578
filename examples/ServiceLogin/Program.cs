using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;

namespace Examples.ServiceLogin
{
    // Service mode (see the README). Arguments: [username password provider [controller]]
    public static class Program
    {
        public static int Main(string[] args)
        {
            var values = args.Length >= 3 ? args : new[] { "alice", "alice-pass", "Local" };
            var rpc = new ClientLiveRpc { OnRootContractUpdated = model => { } };
            var channel = WebSocketTextMessageCommunication.ConnectAsync(new Uri("ws://127.0.0.1:29100/")).GetAwaiter().GetResult();
            var connection = ClientLiveConnector.Connect(rpc, channel, true);
            new Thread(connection.Start) { IsBackground = true }.Start();
            var service = new ClientLiveSender(connection);

            service.Ready();
            service.SetControllerUrl(values.Length > 3 ? values[3] : "127.0.0.1:8443");
            service.Login(values[0], values[1], values[2]);
            var deadline = DateTime.UtcNow.AddSeconds(30);
            LiveAppStatusContract status;
            // A refused sign-in shows the reason in an error field of its task.
            while (!(status = service.GetAppStatus()).IsComplete && DateTime.UtcNow < deadline && !rpc.RootContract.Tasks.Cast<JObject>()
                       .SelectMany(task => task.Properties()).Any(field => field.Name.EndsWith("rrorMessage") && !string.IsNullOrEmpty((string) field.Value)))
            {
                Thread.Sleep(500);
            }

            Console.WriteLine(status);
            Console.WriteLine(JsonConvert.SerializeObject(rpc.RootContract, Formatting.Indented));
            try
            {
                service.Exit();
            }
            catch (IOException)
            {
                // The service may close the connection before its answer to exit arrives.
            }

            return status.IsComplete ? 0 : 1;
        }
    }
}
