using System;
using System.Threading.Tasks;

namespace Shared.Base.Stream.Interfaces
{
    public interface ITextMessageCommunication : IDisposable
    {
        Task SendAsync(string message);

        /// <summary>
        /// The WebSocket implementation returns null once the peer closes or receiving fails.
        /// </summary>
        Task<string> ReceiveAsync();

        void Close();
    }
}
