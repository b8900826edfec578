using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    /// <summary>
    /// Base for informational tasks that the UI only acknowledges.
    /// </summary>
    [DataContract]
    public abstract class LiveSystemInformationContract : LiveActionContract
    {
        [DataMember(Name = "message")]
        public string Message;
    }
}
