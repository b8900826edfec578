/*
 * Drives one-time-password enrollment: it sends the secret, barcode and otpauth URL, the push and
 * FIDO2 state, and any PIN error out in a contract, and reads back only the entered code and the
 * navigation flags. As an onboarding step, a service-driven response throws instead of submitting.
 */
using System.Collections.Generic;

using Shared.Debug;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {

  public class OnBoardingOtpAction : OnboardingLoginAction<LiveOnBoardingOtpContract> {
    
    public string Message { get; set; }

    public string Secret { get; set; }

    public string Barcode { get; set; }

    public string OtpAuthUrl { get; set; }

    public bool Push { get; set; }
    
    public bool FIDO2 { get; set; }

    public bool IsFIDO2RegistrationFlow { get; set; }

    public bool WaitingPush { get; set; }

    public ErrorMessage PinErrorMessage { get; set; }

    public string ExtraMessage { get; set; }

    public string Otp { get; set; }

    protected override void SubmitResponse (LiveOnBoardingOtpContract contract) {
      // Otp is stored before SubmitWithLinks, so the code is already in place when submission
      // runs.
      Otp = contract.Otp;
      SubmitWithLinks(contract.GotoControllerUrl, contract.GotoProvider);
    }

    public override List<ErrorMessage> GetErrorMessages () {
      return ErrorMessage.CreateErrorMessagesList(ErrorMessage, PinErrorMessage);
    }

    /// <summary>
    /// The PinErrorMessage text is included only when HasError reports one; the entered Otp is
    /// echoed back as well.
    /// </summary>
    override protected LiveOnBoardingOtpContract CreateLoginContract () {
      Log.Debug ("[Contract: onBoardingOtpAction]");
      return new LiveOnBoardingOtpContract(Message, Secret, Barcode, OtpAuthUrl) {
        PinErrorMessage = ErrorMessage.HasError(PinErrorMessage) ? PinErrorMessage.Message : null,
        ExtraMessage = ExtraMessage,
        Otp = Otp,
        Push = Push,
        FIDO2 = FIDO2,
        IsFIDO2RegistrationFlow = IsFIDO2RegistrationFlow,
        WaitingPush = WaitingPush,
      };
    }
  }
}
