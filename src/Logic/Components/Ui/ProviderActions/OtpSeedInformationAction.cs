/*
 * Carries the details for setting up a one-time-password seed, namely the secret, barcode and
 * otpauth URL, together with a message. The values are fixed at construction, and CreateContract
 * returns them as a LiveOtpInformationContract through the system-information contract type.
 */
using Shared.Debug;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {

  public class OtpSeedInformationAction : SystemInformationAction {

    public OtpSeedInformationAction (string message, string secret, string barcode, string otpAuthUrl) : base(message) {
      Secret = secret;
      Barcode = barcode;
      OtpAuthUrl = otpAuthUrl;
    }

    public string Secret { get; private set; }

    public string Barcode { get; private set; }

    public string OtpAuthUrl { get; private set; }

    internal override LiveSystemInformationContract CreateContract () {
      Log.Debug ("[Contract: otpInformation]");
      return new LiveOtpInformationContract {
        Message = Message,
        Secret = Secret,
        Barcode = Barcode,
        OtpAuthUrl = OtpAuthUrl,
      };
    }
  }
}
