using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Service.AppConnection;

namespace Shared.Client.Tokens
{
    public class AuthorizationData
    {
        /// <summary>
        /// Tokens must stay non-null, because TokenProvider searches this list directly.
        /// </summary>
        public List<EntitlementToken> Tokens { get; set; } = new List<EntitlementToken>();
        public List<LiveEntitlementsInfo> UiInfos { get; set; } = new List<LiveEntitlementsInfo>();
        public List<RingfenceRuleContract> RingfenceRules { get; set; } = new List<RingfenceRuleContract>();

        public string MessageOfTheDay { get; set; }

        public string ClientUpdateUrl { get; set; }
    }
}
