namespace Shared.Base.Stream.Interfaces
{
    public interface ITextMessageCommunicationFactory
    {
        /// <summary>
        /// Creates a text message channel for the given site name.
        /// </summary>
        ITextMessageCommunication Create(string siteName);
    }
}
