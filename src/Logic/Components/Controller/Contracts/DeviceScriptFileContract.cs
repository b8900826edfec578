using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A device script: its output is the value of the claim Name.
    /// </summary>
    [DataContract]
    public class DeviceScriptFileContract
    {
        /// <summary>
        /// SHA-256 of Content, in hex.
        /// </summary>
        [DataMember(Name = "checksum")]
        public string Checksum { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "content")]
        public string Content { get; set; }
    }
}
