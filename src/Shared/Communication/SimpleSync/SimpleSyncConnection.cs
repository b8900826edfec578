using System.Reflection;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.JsonRpc;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Communication.Rpc;

namespace Shared.Communication.SimpleSync
{
    public class SimpleSyncConnection : JsonRpcConnection
    {
        private const long NotAllowed = -32001;
        private const string SaveMethod = "save";

        private readonly bool _isMainConnection;

        public SimpleSyncConnection(IJsonRpcService rpc, ITextMessageCommunication communication, bool isMainConnection)
            : base(rpc, communication)
        {
            _isMainConnection = isMainConnection;
        }

        /// <summary>
        /// Sent as a notification, so no reply is awaited.
        /// </summary>
        public void Save(object data, string path)
        {
            Notify(SaveMethod, new JObject
            {
                ["data"] = data == null ? JValue.CreateNull() : JToken.FromObject(data),
                ["path"] = path
            });
        }

        protected override bool TryHandleInternal(string method, JToken parameters)
        {
            // The save notification stops here and never reaches reflection. Only its data is
            // passed on, and the path is not used.
            if (method != SaveMethod)
            {
                return false;
            }

            (Service as SimpleSyncRpc)?.RaiseSave(parameters?["data"] as JContainer);
            return true;
        }

        protected override void CheckAllowed(MethodInfo method)
        {
            var attribute = method.GetCustomAttribute<AllowOnlyOnMainConnectionAttribute>();
            // Runs before Invoke, so a refused call never reaches the service, and the peer gets
            // -32001.
            if (attribute != null && attribute.OnlyMain && !_isMainConnection)
            {
                throw new RpcException(new RpcError(NotAllowed, $"'{method.Name}' is allowed only on the main connection."));
            }
        }
    }
}
