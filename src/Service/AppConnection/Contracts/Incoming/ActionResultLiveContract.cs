using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts.Incoming
{
    /// <summary>
    /// Params of setTaskResult: the task id and the UI's answer for it.
    /// </summary>
    [DataContract]
    public class ActionResultLiveContract
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "result")]
        public object Result { get; set; }
    }
}
