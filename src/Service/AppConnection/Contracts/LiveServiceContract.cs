using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveServiceContract
    {
        [DataMember(Name = "name")]
        public string Name;
        [DataMember(Name = "connected")]
        public bool Connected;
        /// <summary>
        /// JSON key comes from Name, not from the field name.
        /// </summary>
        [DataMember(Name = "gateway")]
        public string Gateway;
    }
}
