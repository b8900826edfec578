using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    /// <summary>
    /// Asks the user for a reason; the UI sends it back in Reason.
    /// </summary>
    [DataContract]
    public class LiveReasonActionContract : LiveRemedyActionContract
    {
        [DataMember(Name = "reason")]
        public string Reason;

        public override string Type => "reason";

        public LiveReasonActionContract(string message, bool showSuccessfulCheck) : base(message)
        {
            ShowSuccessfulCheck = showSuccessfulCheck;
        }
    }
}
