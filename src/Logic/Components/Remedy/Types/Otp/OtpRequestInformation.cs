namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    public class OtpRequestInformation
    {
        public RemedyProperties RemedyProperties { get; }
        /// <summary>
        /// Otp is the only settable member, so the code can be filled in after construction.
        /// </summary>
        public string Otp { get; set; }

        public string State { get; }

        public bool SendPassword { get; }
        public bool Push { get; }
        public bool FIDO2 { get; }

        public OtpRequestInformation(RemedyProperties remedyProperties, string otp, string state, bool sendPassword,
            bool push, bool fido2)
        {
            RemedyProperties = remedyProperties;
            Otp = otp;
            State = state;
            SendPassword = sendPassword;
            Push = push;
            FIDO2 = fido2;
        }

        /// <summary>
        /// Only reports whether State is set and leaves out Otp, so logs never print either secret
        /// value.
        /// </summary>
        public override string ToString()
        {
            return $"RemedyProperties: [{RemedyProperties}], RadiusState: {(State == null ? "none" : "set")}, " +
                   $"SendPassword: {SendPassword}, Push: {Push}, FIDO2: {FIDO2}";
        }
    }
}
