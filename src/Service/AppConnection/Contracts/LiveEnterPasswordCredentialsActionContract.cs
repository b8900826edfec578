/*
 * A remedy action of type "enterPasswordCredentials" that also carries a password, serialized as
 * "password". Its constructor forwards the message and sets the inherited ShowSuccessfulCheck,
 * false by default.
 */
using System;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveEnterPasswordCredentialsActionContract : LiveRemedyActionContract
    {
        [DataMember(Name = "password")]
        public String Password { get; set; }
        public override string Type => "enterPasswordCredentials";

        public LiveEnterPasswordCredentialsActionContract(string message, bool showSuccessfulCheck = false) : base(message)
        {
            ShowSuccessfulCheck = showSuccessfulCheck;
        }
    }
}
