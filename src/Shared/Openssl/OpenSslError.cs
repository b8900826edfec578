namespace Shared.Openssl
{
    /// <summary>
    /// Error detail the tunnel library fills in when a connect fails.
    /// </summary>
    public struct OpenSslError
    {
        public SslErrorCode error_code;
    }
}
