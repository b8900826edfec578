namespace Shared.Communication.JsonRpc.Interfaces
{
    /// <summary>
    /// A marker interface. Its public instance methods become callable by the peer.
    /// </summary>
    public interface IJsonRpcService
    {
    }
}
