using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    /// <summary>
    /// One-time code step; the UI sends the entered code back in Pin.
    /// </summary>
    [DataContract]
    public class LiveOtpActionContract : LiveRemedyActionContract
    {
        [DataMember(Name = "extraErrorMessage")]
        public string ExtraErrorMessage;
        [DataMember(Name = "push")]
        public bool Push;
        [DataMember(Name = "fido2")]
        public bool FIDO2;
        /// <summary>
        /// Not set by the constructor.
        /// </summary>
        [DataMember(Name = "pin")]
        public string Pin;

        public override string Type => "otp";

        public LiveOtpActionContract(string message, string extraErrorMessage, bool push, bool fido2, bool showSuccessfulCheck) : base(message)
        {
            ExtraErrorMessage = extraErrorMessage;
            Push = push;
            FIDO2 = fido2;
            // ShowSuccessfulCheck belongs to the base contract and is set here rather than through
            // base(message).
            ShowSuccessfulCheck = showSuccessfulCheck;
        }
    }
}
