namespace Shared.Communication.JsonRpc.Interfaces
{
    /// <summary>
    /// Marker for classes whose methods are served over JSON-RPC.
    /// </summary>
    public interface IJsonRpcService
    {
    }
}
