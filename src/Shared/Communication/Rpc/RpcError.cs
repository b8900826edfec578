namespace Shared.Communication.Rpc
{
    /// <summary>
    /// The error object of a JSON-RPC response.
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
