namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Identifies a revoked token by id, with the reason and the remaining time.
    /// </summary>
    public class TokenRevocation
    {
        public TokenRevocation(string tokenId, string reason, int timeLeft)
        {
            TokenId = tokenId;
            Reason = reason;
            TimeLeft = timeLeft;
        }

        public string TokenId { get; }

        public string Reason { get; }

        public int TimeLeft { get; }
    }
}
