using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveNewClientUpdateContract : LiveRemedyActionContract
    {
        /// <summary>
        /// Name of a NewClientUpdateState member.
        /// </summary>
        [DataMember(Name = "updateState")]
        public string UpdateState;
        /// <summary>
        /// JSON key comes from Name, so renaming the field keeps updateLink.
        /// </summary>
        [DataMember(Name = "updateLink")]
        public string UpdateLink;

        public override string Type => "new_client_update";
    }
}
