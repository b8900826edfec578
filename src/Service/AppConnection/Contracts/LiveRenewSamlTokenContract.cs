using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    /// <summary>
    /// Tells the UI that the SAML sign-in of ProviderName runs out in TimeLeft seconds.
    /// </summary>
    [DataContract]
    public class LiveRenewSamlTokenContract : LiveActionContract
    {
        [DataMember(Name = "providerName")]
        public string ProviderName;
        [DataMember(Name = "timeLeft")]
        public int TimeLeft;

        public override string Type => "renewSamlToken";
    }
}
