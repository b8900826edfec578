using System.Runtime.Serialization;

namespace Shared.Client.Service.Common.Contracts
{
    /// <summary>
    /// The form the identity provider posts back after a SAML sign-in.
    /// </summary>
    [DataContract]
    public class SamlTokenContract
    {
        [DataMember(Name = "SAMLResponse")]
        public string SAMLResponse { get; set; }
    }
}
