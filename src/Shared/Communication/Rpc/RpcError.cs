namespace Shared.Communication.Rpc
{
    /// <summary>
    /// A JSON-RPC error code with its message. A code missing from the peer's error reads as 0.
    /// </summary>
    public class RpcError
    {
        public RpcError(long code, string message)
        {
            Code = code;
            Message = message;
        }

        public long Code { get; }

        public string Message { get; }
    }
}
