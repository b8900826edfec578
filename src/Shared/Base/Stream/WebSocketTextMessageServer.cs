using System;
using System.Net;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Base.Stream
{
    /// <summary>
    /// Accepts WebSocket connections on the loopback address only and hands each one to a callback.
    /// </summary>
    public class WebSocketTextMessageServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Action<ITextMessageCommunication> _onConnection;

        public WebSocketTextMessageServer(int port, Action<ITextMessageCommunication> onConnection)
        {
            // HttpListener prefixes must end with a slash.
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _onConnection = onConnection;
            Url = new Uri($"ws://127.0.0.1:{port}/");
        }

        public Uri Url { get; }

        public void Start()
        {
            _listener.Start();
            // Accepting runs in the background. Start returns as soon as the listener has started.
            Task.Run(AcceptLoop);
        }

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // Stopping or closing the listener makes GetContextAsync throw, which ends the
                    // loop.
                    return;
                }

                if (!context.Request.IsWebSocketRequest)
                {
                    // Plain HTTP requests are refused with 400, and the loop keeps going.
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }

                try
                {
                    var webSocketContext = await context.AcceptWebSocketAsync(null);
                    // The callback runs on the accept loop, so a blocking handler delays every
                    // later connection.
                    _onConnection(new WebSocketTextMessageCommunication(webSocketContext.WebSocket));
                }
                catch (Exception e)
                {
                    // A failed handshake is logged, and accepting continues.
                    Log.Error("Failed to accept a UI connection: " + e.Message);
                }
            }
        }

        public void Dispose()
        {
            if (_listener.IsListening)
            {
                _listener.Stop();
            }

            _listener.Close();
        }
    }
}
