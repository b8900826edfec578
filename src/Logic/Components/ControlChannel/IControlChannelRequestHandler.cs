namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// Handle for a request started by a Begin* call on the client.
    /// </summary>
    public interface IControlChannelRequestHandler<T>
    {
        T GetResult();

        bool ResultCollected();
    }
}
