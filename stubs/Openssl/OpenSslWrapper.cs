// Stand-in for the native TLS/DTLS tunnel library: the same shims with managed bodies, so the
// service builds and runs without the native part. Only shim_log_device works for now.
using System;
using Shared.Debug;

namespace Shared.Openssl
{
    public static class OpenSslWrapper
    {
        public static void shim_log_device(string message)
        {
            Log.Debug(message);
        }

        /// <summary>
        /// Opens a tunnel; returns its context, or zero with error filled in.
        /// </summary>
        public static nint shim_connect(string host, string ip, int port, int timeout, bool flag, bool dtls, string p12, string ca, string spaMode, string spaName, string spaKey, string clientVersion, out OpenSslError error)
        {
            throw new NotImplementedException();
        }

        public static int shim_get_protocol_version(nint ctx)
        {
            throw new NotImplementedException();
        }

        public static void shim_disconnect(nint ctx)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Writes length bytes of buffer; returns the count written or a negative value.
        /// </summary>
        public static int shim_write(nint ctx, byte[] buffer, int length, int flags)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Inflates srcLength bytes from src at srcOffset into dst; returns the length or a
        /// negative value.
        /// </summary>
        public static int shim_unpack(int compression, byte[] src, int srcOffset, int srcLength, byte[] dst, int dstLength)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Deflates srcLength bytes of src into dst at dstOffset, at most dstLength bytes; returns
        /// the length or a non-positive value.
        /// </summary>
        public static int shim_pack(int compression, byte[] src, int srcLength, byte[] dst, int dstOffset, int dstLength)
        {
            throw new NotImplementedException();
        }
    }
}
