using System.Runtime.Serialization;

namespace Shared.Client.Tokens.Contracts
{
    /// <summary>
    /// Params of the gateway's login and update-tokens calls. A null token is left unchanged by
    /// update-tokens.
    /// </summary>
    [DataContract]
    public class AuthTokenContract
    {
        [DataMember(Name = "claimsToken")]
        public string ClaimsToken;
        [DataMember(Name = "untrustedClaimsToken")]
        public string UntrustedClaimsToken;
        [DataMember(Name = "entitlementToken")]
        public string EntitlementToken;
        [DataMember(Name = "version")]
        public int Version;
    }
}
