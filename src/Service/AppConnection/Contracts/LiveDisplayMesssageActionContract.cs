/*
 * A remedy action of type "display_message" that only forwards its message to the base
 * constructor.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveDisplayMesssageActionContract : LiveRemedyActionContract
    {
        public override string Type => "display_message";

        public LiveDisplayMesssageActionContract(string message) : base(message) { }
    }
}
