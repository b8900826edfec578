namespace Shared.Client.Tokens
{
    /// <summary>
    /// Token is the raw string as parsed, and Info comes from its payload.
    /// </summary>
    public class ClaimsToken
    {
        public string Token { get; set; }

        public ClaimsTokenInfo Info { get; set; }
    }
}
