using System;

namespace Shared.Communication.Rpc
{
    /// <summary>
    /// Thrown when the peer answers a request with a JSON-RPC error.
    /// </summary>
    public class RpcException : Exception
    {
        public RpcException(RpcError rpcError)
            : base(rpcError?.Message)
        {
            RpcError = rpcError;
        }

        public RpcError RpcError { get; }
    }
}
