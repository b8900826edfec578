namespace Shared.Client.Tokens
{
    /// <summary>
    /// A client certificate held in secure storage.
    /// </summary>
    public class SecureCertificate
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
