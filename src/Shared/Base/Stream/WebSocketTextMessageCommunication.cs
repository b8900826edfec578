using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream
{
    public class WebSocketTextMessageCommunication : ITextMessageCommunication
    {
        private readonly WebSocket _socket;
        /// <summary>
        /// Serializes sends, because a WebSocket allows only one outstanding SendAsync at a time.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        public WebSocketTextMessageCommunication(WebSocket socket)
        {
            _socket = socket;
        }

        public static async Task<WebSocketTextMessageCommunication> ConnectAsync(Uri uri)
        {
            var socket = new ClientWebSocket();
            await socket.ConnectAsync(uri, CancellationToken.None);
            return new WebSocketTextMessageCommunication(socket);
        }

        public async Task SendAsync(string message)
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            await _sendLock.WaitAsync();
            try
            {
                // This is checked under the lock, so callers see an IOException rather than a
                // socket-specific error when the connection is closed.
                if (_socket.State != WebSocketState.Open)
                {
                    throw new IOException("The connection is closed.");
                }

                await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (WebSocketException e)
            {
                // Transport failures reach callers only as IOException.
                throw new IOException(e.Message, e);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task<string> ReceiveAsync()
        {
            // Messages larger than the buffer arrive in several chunks. They are joined until
            // EndOfMessage.
            var buffer = new byte[8192];
            using (var message = new MemoryStream())
            {
                try
                {
                    while (true)
                    {
                        var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // Answers the peer's close handshake. Null tells the caller that the
                            // stream has ended.
                            await CloseOutputAsync();
                            return null;
                        }

                        message.Write(buffer, 0, result.Count);
                        if (result.EndOfMessage)
                        {
                            return Encoding.UTF8.GetString(message.ToArray());
                        }
                    }
                }
                catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException || e is OperationCanceledException)
                {
                    // Transport failures and cancellation also end the stream with null instead of
                    // throwing.
                    return null;
                }
            }
        }

        private async Task CloseOutputAsync()
        {
            try
            {
                // CloseOutputAsync is valid only in these states. Any other state is skipped.
                if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
                {
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                }
            }
            catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException)
            {
            }
        }

        public void Close()
        {
            // Waits at most two seconds, so Dispose cannot hang on an unresponsive peer.
            CloseOutputAsync().Wait(TimeSpan.FromSeconds(2));
        }

        public void Dispose()
        {
            // Closes first so the peer gets a normal closure before the socket is released.
            Close();
            _socket.Dispose();
        }
    }
}
