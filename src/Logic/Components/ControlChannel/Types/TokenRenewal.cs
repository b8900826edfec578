namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Identifies a token by id, together with its remaining time.
    /// </summary>
    public class TokenRenewal
    {
        public TokenRenewal(string tokenId, int timeLeft)
        {
            TokenId = tokenId;
            TimeLeft = timeLeft;
        }

        public string TokenId { get; }

        public int TimeLeft { get; }
    }
}
