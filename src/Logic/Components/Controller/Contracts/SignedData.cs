using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    // A client certificate's PEM, data and its RSA-SHA256 signature (base64).
    [DataContract]
    public class SignedData
    {
        [DataMember(Name = "certificate")]
        public string Certificate { get; set; }

        [DataMember(Name = "data")]
        public string Data { get; set; }

        [DataMember(Name = "signature")]
        public string Signature { get; set; }
    }
}
