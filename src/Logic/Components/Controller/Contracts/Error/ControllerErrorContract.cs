using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// Error body of a rejected controller request.
    /// </summary>
    [DataContract]
    public class ControllerErrorContract
    {
        [DataMember(Name = "message")]
        public string Message;
    }
}
