using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    /// <summary>
    /// This base class to implement a Contract is used to communicate with the UI.
    /// Each type of action is able to carry their values, in some cases response, in some others data.
    /// </summary>
    [DataContract]
    public abstract class LiveActionContract
    {
        [DataMember(Name = "id")]
        public string Id;
        [DataMember(Name = "errorMessage")]
        public string ErrorMessage;
        [DataMember(Name = "hasError")]
        public bool HasError;
        [DataMember(Name = "isRemedyAction")]
        public bool IsRemedyAction;

        /// <summary>
        /// Each concrete contract returns a fixed type string, which the UI uses to pick how to
        /// show and answer the task.
        /// </summary>
        [DataMember(Name = "type")]
        public abstract string Type { get; }

        public override string ToString()
        {
            return "Id: " + Id + ", ErrorMessage: " + ErrorMessage + ", Type: "+ Type;
        }
    }
}
