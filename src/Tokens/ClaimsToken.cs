namespace Shared.Client.Tokens
{
    public class ClaimsToken
    {
        /// <summary>
        /// The signed token as received from the controller.
        /// </summary>
        public string Token { get; set; }

        public ClaimsTokenInfo Info { get; set; }
    }
}
