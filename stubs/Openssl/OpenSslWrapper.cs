// Stand-in for the native tunnel library (TLS/DTLS tunnels to the gateways, control packets,
// zlib): the same shims with managed bodies, so the service runs without the native part. It
// opens TLS over TCP with the client certificate and checks the gateway against the CA; DTLS
// and single-packet authorization are not available here and fail with NOT_SUPPORTED. The
// protocol version is the one the gateway picks by ALPN ("ctrl/<n>").
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Shared.Debug;

namespace Shared.Openssl
{
    public static class OpenSslWrapper
    {
        private const int HeaderSize = 4;
        private const byte ControlType = 250;
        private const int ZlibCompression = 2;

        private static readonly int[] ProtocolVersions = { 2, 1 };

        private static readonly ConcurrentDictionary<long, Tunnel> Tunnels = new ConcurrentDictionary<long, Tunnel>();
        private static long _lastHandle;

        private sealed class Tunnel
        {
            public TcpClient Client;
            public SslStream Stream;
            public int ProtocolVersion;
            public readonly object WriteLock = new object();
            public readonly object ReadLock = new object();
        }

        public static void shim_log_device(string message)
        {
            Log.Debug(message);
        }

        public static nint shim_connect(string host, string ip, int port, int timeout, bool flag, bool dtls, string p12, string ca, string spaMode, string spaName, string spaKey, string clientVersion, out OpenSslError error)
        {
            error = new OpenSslError { error_code = SslErrorCode.NO_ERROR };
            if (dtls || !string.IsNullOrEmpty(spaMode))
            {
                shim_log_device(dtls ? "DTLS is not available" : "SPA is not available");
                error.error_code = SslErrorCode.NOT_SUPPORTED;
                return IntPtr.Zero;
            }

            X509Certificate2 clientCertificate;
            var trusted = new X509Certificate2Collection();
            try
            {
                clientCertificate = LoadClientCertificate(p12);
                trusted.ImportFromPem(ca ?? "");
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException || e is ArgumentException)
            {
                shim_log_device("bad certificate material: " + e.Message);
                error.error_code = SslErrorCode.CERTIFICATE_VERIFY_FAILED;
                return IntPtr.Zero;
            }

            var client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(ip, port).Wait(TimeSpan.FromSeconds(timeout)))
                {
                    client.Dispose();
                    error.error_code = SslErrorCode.TIMEOUT;
                    return IntPtr.Zero;
                }
            }
            catch (AggregateException e)
            {
                shim_log_device($"connect to {ip}:{port} failed: {e.InnerException?.Message}");
                client.Dispose();
                error.error_code = SslErrorCode.CONNECT_FAILED;
                return IntPtr.Zero;
            }

            var verifyFailed = false;
            var stream = new SslStream(client.GetStream(), false);
            var options = new SslClientAuthenticationOptions
            {
                TargetHost = string.IsNullOrEmpty(host) ? ip : host,
                ClientCertificates = new X509CertificateCollection { clientCertificate },
                ApplicationProtocols = new List<SslApplicationProtocol>(),
                RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
                {
                    verifyFailed = !IsTrusted(certificate, trusted)
                                   || (!string.IsNullOrEmpty(host) && (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0);
                    return !verifyFailed;
                }
            };
            foreach (var version in ProtocolVersions)
            {
                options.ApplicationProtocols.Add(new SslApplicationProtocol("ctrl/" + version));
            }

            try
            {
                client.ReceiveTimeout = timeout * 1000;
                stream.AuthenticateAsClient(options);
                client.ReceiveTimeout = 0;
            }
            catch (Exception e) when (e is AuthenticationException || e is IOException)
            {
                shim_log_device($"TLS handshake with {ip}:{port} failed: {e.Message}");
                stream.Dispose();
                client.Dispose();
                error.error_code = verifyFailed ? SslErrorCode.CERTIFICATE_VERIFY_FAILED : SslErrorCode.HANDSHAKE_FAILED;
                return IntPtr.Zero;
            }

            var tunnel = new Tunnel { Client = client, Stream = stream, ProtocolVersion = NegotiatedVersion(stream) };
            var handle = Interlocked.Increment(ref _lastHandle);
            Tunnels[handle] = tunnel;
            shim_log_device($"tunnel {handle} to {ip}:{port} open, protocol {tunnel.ProtocolVersion}, client {clientVersion}");
            return (nint)handle;
        }

        public static int shim_get_protocol_version(nint ctx)
        {
            return Tunnels.TryGetValue(ctx, out var tunnel) ? tunnel.ProtocolVersion : 0;
        }

        public static void shim_disconnect(nint ctx)
        {
            if (Tunnels.TryRemove(ctx, out var tunnel))
            {
                tunnel.Stream.Dispose();
                tunnel.Client.Dispose();
                shim_log_device($"tunnel {ctx} closed");
            }
        }

        public static int shim_write(nint ctx, byte[] buffer, int length, int flags)
        {
            if (!Tunnels.TryGetValue(ctx, out var tunnel))
            {
                return -1;
            }

            try
            {
                lock (tunnel.WriteLock)
                {
                    tunnel.Stream.Write(buffer, 0, length);
                    tunnel.Stream.Flush();
                }

                return length;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                shim_log_device($"write on tunnel {ctx} failed: {e.Message}");
                return -1;
            }
        }

        public static int shim_read(nint ctx, byte[] buffer, int length)
        {
            if (!Tunnels.TryGetValue(ctx, out var tunnel))
            {
                return -1;
            }

            try
            {
                lock (tunnel.ReadLock)
                {
                    while (true)
                    {
                        tunnel.Stream.ReadExactly(buffer, 0, HeaderSize);
                        var payload = buffer[2] * 256 + buffer[3];
                        if (HeaderSize + payload > length)
                        {
                            shim_log_device($"packet of {payload} bytes does not fit");
                            return -1;
                        }

                        tunnel.Stream.ReadExactly(buffer, HeaderSize, payload);
                        if (buffer[0] == ControlType)
                        {
                            return HeaderSize + payload;
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is EndOfStreamException)
            {
                return -1;
            }
        }

        public static int shim_unpack(int compression, byte[] src, int srcOffset, int srcLength, byte[] dst, int dstLength)
        {
            if (compression != ZlibCompression)
            {
                return -1;
            }

            try
            {
                using (var zlib = new ZLibStream(new MemoryStream(src, srcOffset, srcLength), CompressionMode.Decompress))
                {
                    var total = 0;
                    int read;
                    while ((read = zlib.Read(dst, total, dstLength - total)) > 0)
                    {
                        total += read;
                    }

                    // Data left over means the output did not fit.
                    return total == dstLength && zlib.ReadByte() >= 0 ? -1 : total;
                }
            }
            catch (InvalidDataException)
            {
                return -1;
            }
        }

        public static int shim_pack(int compression, byte[] src, int srcLength, byte[] dst, int dstOffset, int dstLength)
        {
            if (compression != ZlibCompression)
            {
                return -1;
            }

            var packed = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
            {
                zlib.Write(src, 0, srcLength);
            }

            if (packed.Length > dstLength)
            {
                return 0;
            }

            packed.Position = 0;
            return packed.Read(dst, dstOffset, (int)packed.Length);
        }

        private static X509Certificate2 LoadClientCertificate(string p12)
        {
            if (string.IsNullOrEmpty(p12))
            {
                throw new ArgumentException("no client certificate");
            }

            if (p12.Contains("-----BEGIN"))
            {
                using (var pem = X509Certificate2.CreateFromPem(p12, p12))
                {
                    return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
                }
            }

            return X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(p12), null);
        }

        private static bool IsTrusted(X509Certificate certificate, X509Certificate2Collection trusted)
        {
            if (certificate == null || trusted.Count == 0)
            {
                return false;
            }

            using (var chain = new X509Chain())
            using (var leaf = new X509Certificate2(certificate))
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.AddRange(trusted);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return chain.Build(leaf);
            }
        }

        private static int NegotiatedVersion(SslStream stream)
        {
            var protocol = stream.NegotiatedApplicationProtocol.ToString();
            return protocol.StartsWith("ctrl/") && int.TryParse(protocol.Substring(5), out var version) ? version : 1;
        }
    }
}
