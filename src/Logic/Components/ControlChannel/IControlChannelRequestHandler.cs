namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// Result slot of one asynchronous control-channel request.
    /// </summary>
    public interface IControlChannelRequestHandler<T>
    {
        /// <summary>
        /// Rethrows the request's exception, if any.
        /// </summary>
        T GetResult();

        bool ResultCollected();
    }
}
