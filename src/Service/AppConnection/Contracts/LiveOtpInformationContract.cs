using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    /// <summary>
    /// Shows an OTP seed to register in an authenticator app.
    /// </summary>
    [DataContract]
    public class LiveOtpInformationContract : LiveSystemInformationContract
    {
        [DataMember(Name = "secret")]
        public string Secret;
        [DataMember(Name = "barcode")]
        public string Barcode;
        [DataMember(Name = "otpAuthUrl")]
        public string OtpAuthUrl;

        public override string Type => "otp_information";
    }
}
