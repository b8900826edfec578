using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    /// <summary>
    /// Base for remedy tasks: the message to show and the state flags RemedyAction copies in.
    /// </summary>
    [DataContract]
    public abstract class LiveRemedyActionContract : LiveActionContract
    {
        [DataMember(Name = "message")]
        public string Message;
        [DataMember(Name = "changed")]
        public bool Changed;
        [DataMember(Name = "processing")]
        public bool Processing;
        [DataMember(Name = "showSuccessfulCheck")]
        public bool ShowSuccessfulCheck;

        protected LiveRemedyActionContract()
        {
            IsRemedyAction = true;
        }

        protected LiveRemedyActionContract(string message) : this()
        {
            Message = message;
        }
    }
}
