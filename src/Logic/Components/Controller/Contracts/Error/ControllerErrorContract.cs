using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// Carries the "message" field of a controller error body.
    /// </summary>
    [DataContract]
    public class ControllerErrorContract
    {
        [DataMember(Name = "message")]
        public string Message;
    }
}
