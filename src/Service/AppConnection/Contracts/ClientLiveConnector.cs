/*
 * Creates a SimpleSyncConnection from a JSON-RPC service and a text message channel, passing the
 * main-connection flag through unchanged, and keeps no state.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Communication.SimpleSync;

namespace Shared.Client.Service.AppConnection.Contracts
{
    public static class ClientLiveConnector
    {
        public static SimpleSyncConnection Connect(IJsonRpcService rpc, ITextMessageCommunication communication, bool isMainConnection)
        {
            return new SimpleSyncConnection(rpc, communication, isMainConnection);
        }
    }
}
