using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    /// <summary>
    /// State of the TUN device as shown to the UI.
    /// </summary>
    [DataContract]
    public class LiveTunServiceContract
    {
        [DataMember(Name = "connected")]
        public bool Connected;
        [DataMember(Name = "sites")]
        public List<string> Sites = new List<string>();
    }
}
