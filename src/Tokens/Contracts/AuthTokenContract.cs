using System.Runtime.Serialization;

namespace Shared.Client.Tokens.Contracts
{
    /// <summary>
    /// The DataMember names are the wire names, so fields can be renamed without changing them.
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
