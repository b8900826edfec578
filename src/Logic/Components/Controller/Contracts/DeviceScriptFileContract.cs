using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// One item of the device-scripts response, mapped to lowercase JSON keys.
    /// </summary>
    [DataContract]
    public class DeviceScriptFileContract
    {
        [DataMember(Name = "checksum")]
        public string Checksum { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "content")]
        public string Content { get; set; }
    }
}
