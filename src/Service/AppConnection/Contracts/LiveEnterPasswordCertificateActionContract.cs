/*
 * A remedy action of type "enterPasswordCertificate". Its constructor forwards the message to the
 * base class and sets the inherited ShowSuccessfulCheck, which is false unless given.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveEnterPasswordCertificateActionContract : LiveRemedyActionContract
    {
        public override string Type => "enterPasswordCertificate";

        public LiveEnterPasswordCertificateActionContract(string message, bool showSuccessfulCheck = false) : base(message)
        {
            ShowSuccessfulCheck = showSuccessfulCheck;
        }
    }
}
