/*
 * Defines the getAppStatus reply: a lowercased state name, raw entitlement tokens as a string
 * array, one claims token string and a completeness flag. LiveLogic.GetAppStatus fills it, and
 * each ToString builds a one-line log summary.
 */
using Shared.Extensions;
using System;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class EntitlementTokensContract
    {
        [DataMember(Name = "tokens")]
        public String[] Tokens { get; set; }

        public override string ToString()
        {
            return "Tokens: " + Tokens.ToArrayString();
        }
    }

    [DataContract]
    public class ClaimsTokenContract
    {
        /// <summary>
        /// Holds a single token string, or null when no claims token exists.
        /// </summary>
        [DataMember(Name = "tokens")]
        public String Tokens { get; set; }

        public override string ToString()
        {
            return "Tokens: " + Tokens;
        }
    }

    [DataContract]
    public class LiveAppStatusContract
    {
        [DataMember(Name = "stateName")]
        public String StateName { get; set; }

        [DataMember(Name = "entitlementTokens")]
        public EntitlementTokensContract EntitlementTokens { get; set; }

        [DataMember(Name = "claimsToken")]
        public ClaimsTokenContract ClaimsToken { get; set; }

        /// <summary>
        /// Set true only when the user is logged in and the state is not Connecting.
        /// </summary>
        [DataMember(Name = "isComplete")]
        public Boolean IsComplete { get; set; }

        public override string ToString()
        {
            return $"StateName: {StateName}, EntitlementTokens: {EntitlementTokens}, ClaimsToken: {ClaimsToken}, IsComplete: {IsComplete}";
        }
    }
}
