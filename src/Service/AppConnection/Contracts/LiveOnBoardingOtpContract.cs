using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    /// <summary>
    /// OTP enrolment step: the seed to register, the push or FIDO2 mode, and the code the UI sends
    /// back in Otp.
    /// </summary>
    [DataContract]
    public class LiveOnBoardingOtpContract : LiveLoginContract
    {
        [DataMember(Name = "message")]
        public string Message;
        [DataMember(Name = "secret")]
        public string Secret;
        [DataMember(Name = "barcode")]
        public string Barcode;
        [DataMember(Name = "otpAuthUrl")]
        public string OtpAuthUrl;
        [DataMember(Name = "pinErrorMessage")]
        public string PinErrorMessage;
        [DataMember(Name = "extraMessage")]
        public string ExtraMessage;
        [DataMember(Name = "otp")]
        public string Otp;
        [DataMember(Name = "push")]
        public bool Push;
        [DataMember(Name = "fido2")]
        public bool FIDO2;
        /// <summary>
        /// Keys come from the DataMember names, so renaming fields does not change them.
        /// </summary>
        [DataMember(Name = "isFido2RegistrationFlow")]
        public bool IsFIDO2RegistrationFlow;
        [DataMember(Name = "waitingPush")]
        public bool WaitingPush;

        public override string Type => "onboarding_otp";

        /// <summary>
        /// Only the four enrolment strings are set here; Otp, the other texts and the flags start
        /// empty or false.
        /// </summary>
        public LiveOnBoardingOtpContract(string message, string secret, string barcode, string otpAuthUrl)
        {
            Message = message;
            Secret = secret;
            Barcode = barcode;
            OtpAuthUrl = otpAuthUrl;
        }
    }
}
