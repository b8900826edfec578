/*
 * A remedy action of type "enterPasswordSaml" that adds a name, serialized as "name". Its
 * constructor stores the name, forwards the message to the base class and sets
 * ShowSuccessfulCheck.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveEnterPasswordSamlActionContract : LiveRemedyActionContract
    {
        [DataMember(Name = "name")]
        public string Name;
        public override string Type => "enterPasswordSaml";

        public LiveEnterPasswordSamlActionContract(string name, string message, bool showSuccessfulCheck = false) : base(message)
        {
            Name = name;
            ShowSuccessfulCheck = showSuccessfulCheck;
        }
    }
}
