namespace Shared.Openssl
{
    public enum SslErrorCode
    {
        /// <summary>
        /// Zero, so an unset or default value reads as no error.
        /// </summary>
        NO_ERROR = 0,
        CONNECT_FAILED,
        HANDSHAKE_FAILED,
        CERTIFICATE_VERIFY_FAILED,
        NOT_SUPPORTED,
        TIMEOUT
    }
}
