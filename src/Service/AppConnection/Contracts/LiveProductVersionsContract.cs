using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveProductVersionsContract
    {
        /// <summary>
        /// JSON key comes from Name, not from the field name.
        /// </summary>
        [DataMember(Name = "client")]
        public string Client;
    }
}
