using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveMotdActionContract : LiveRemedyActionContract
    {
        public override string Type => "motd";

        /// <summary>
        /// Carries only the message passed to the base contract.
        /// </summary>
        public LiveMotdActionContract(string message) : base(message) { }
    }
}
