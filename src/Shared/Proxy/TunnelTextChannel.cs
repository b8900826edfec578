using System;
using System.IO;
using System.Threading.Channels;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;

namespace Shared.Proxy
{
    /// <summary>
    /// Text channel to one site. Sends go straight to the site, and received messages queue until
    /// read.
    /// </summary>
    public class TunnelTextChannel : ITextMessageCommunication
    {
        private readonly VpnProxySite _site;
        private readonly Action<TunnelTextChannel> _onClose;
        private readonly Channel<string> _incoming = Channel.CreateUnbounded<string>();
        private volatile bool _closed;

        public TunnelTextChannel(VpnProxySite site, Action<TunnelTextChannel> onClose)
        {
            _site = site;
            _onClose = onClose;
        }

        public string SiteName => _site.Name;

        public Task SendAsync(string message)
        {
            if (_closed)
            {
                throw new IOException($"The control channel to site '{SiteName}' is closed.");
            }

            // A false return from the site surfaces as IOException.
            if (!_site.SendTo(message))
            {
                throw new IOException($"Sending to site '{SiteName}' failed.");
            }

            return Task.CompletedTask;
        }

        public async Task<string> ReceiveAsync()
        {
            try
            {
                // After Close, buffered messages are still returned. Null comes only once the
                // queue is empty.
                return await _incoming.Reader.ReadAsync().ConfigureAwait(false);
            }
            catch (ChannelClosedException)
            {
                return null;
            }
        }

        public void Deliver(string message)
        {
            // The queue is unbounded, so this fails only after Close, and later messages are
            // dropped.
            _incoming.Writer.TryWrite(message);
        }

        public void Close()
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            _incoming.Writer.TryComplete();
            // Unregisters from the owning device, so it no longer delivers to or closes this
            // channel.
            _onClose(this);
        }

        public void Dispose()
        {
            Close();
        }
    }
}
