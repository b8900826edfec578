using System;

namespace Shared.Client.Tokens
{
    public class EntitlementToken
    {
        public string Raw { get; set; }

        public string TokenId { get; set; }
        /// <summary>
        /// UTC. TokenProvider.UpdateTokenId may move it after parsing.
        /// </summary>
        public DateTime Expires { get; set; }
        public EntitlementSiteInfo SiteInfo { get; set; }
    }
}
