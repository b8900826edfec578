using System;
using System.Threading.Tasks;

namespace Shared.Base.Stream.Interfaces
{
    /// <summary>
    /// A channel that carries whole text messages in both directions.
    /// </summary>
    public interface ITextMessageCommunication : IDisposable
    {
        Task SendAsync(string message);

        /// <summary>
        /// Returns the next message, or null once the channel is closed.
        /// </summary>
        Task<string> ReceiveAsync();

        void Close();
    }
}
