using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Shared.Debug;

namespace Shared.Http.Server
{
    /// <summary>
    /// An HTTP listener on 127.0.0.1:port; handle gets one request at a time and may dispose it.
    /// </summary>
    public class HttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Action<HttpListenerContext> _handle;

        /// <summary>
        /// Bound to loopback only, so requests from other hosts never reach the handler.
        /// </summary>
        public HttpServer(int port, Action<HttpListenerContext> handle)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _handle = handle;
        }

        public void Start()
        {
            try
            {
                _listener.Start();
            }
            catch (HttpListenerException e) // for the callers: a port in use
            {
                // Rethrown as SocketException with the same error code.
                throw new SocketException(e.ErrorCode, e.Message);
            }

            // Runs on a background thread, so serving never keeps the process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // GetContext throws once Dispose closes the listener, and that ends this loop.
                    return;
                }

                try
                {
                    _handle(context);
                }
                catch (Exception e)
                {
                    // A failing request is logged and the loop goes on to the next one.
                    Log.Error($"HTTP request failed: {e.Message}");
                }

                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
