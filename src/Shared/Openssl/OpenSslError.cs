namespace Shared.Openssl
{
    /// <summary>
    /// A default instance holds NO_ERROR, because that member is zero.
    /// </summary>
    public struct OpenSslError
    {
        public SslErrorCode error_code;
    }
}
