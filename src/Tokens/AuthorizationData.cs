using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Service.AppConnection;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// The controller's answer to an authorization: one entitlement token per site, plus what the UI
    /// shows about them.
    /// </summary>
    public class AuthorizationData
    {
        public List<EntitlementToken> Tokens { get; set; } = new List<EntitlementToken>();
        public List<LiveEntitlementsInfo> UiInfos { get; set; } = new List<LiveEntitlementsInfo>();
        public List<RingfenceRuleContract> RingfenceRules { get; set; } = new List<RingfenceRuleContract>();

        /// <summary>
        /// Null or empty when there is no message.
        /// </summary>
        public string MessageOfTheDay { get; set; }

        /// <summary>
        /// Null or empty when no client update is offered.
        /// </summary>
        public string ClientUpdateUrl { get; set; }
    }
}
