using System;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.JsonRpc.Interfaces;

namespace Shared.Communication.SimpleSync
{
    /// <summary>
    /// Serves rpc over communication and pushes saved state to the peer.
    /// </summary>
    public class SimpleSyncConnection : IDisposable
    {
        private readonly IJsonRpcService _rpc;
        private readonly ITextMessageCommunication _communication;
        private readonly bool _isMainConnection;

        public SimpleSyncConnection(IJsonRpcService rpc, ITextMessageCommunication communication, bool isMainConnection)
        {
            _rpc = rpc;
            _communication = communication;
            _isMainConnection = isMainConnection;
        }

        /// <summary>
        /// Runs the connection; returns when it closes.
        /// </summary>
        public void Start()
        {
            throw new NotImplementedException();
        }

        public void Save(object data, string path)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
