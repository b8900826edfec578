/*
 * Prompts for a one-time code as a remedy step and keeps the entered code in Otp. It also holds
 * push and FIDO2 background tasks, which StopTask marks as canceled. The outgoing contract carries
 * the message, the extra error text, the push and FIDO2 flags and the success-check flag.
 */
using Shared.Debug;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
  
  public class OtpAction : RemedyAction<LiveOtpActionContract> {
    
    public RemedyProperties RemedyProperties { get; }

    public string RadiusState { get; set; }

    public int Timeout { get; set; }

    public bool Push { get; set; }
    
    public bool FIDO2 { get; set; }

    public bool SendPassword { get; set; }

    public PushOtpTask PushTask { get; set; }

    public FIDO2OtpTask FIDO2Task { get; set; }

    public string ExtraErrorMessage { get; set; }

    public string Otp { get; private set; }

    public OtpAction (string message, RemedyProperties remedyProperties) : base(message) {
      RemedyProperties = remedyProperties;
    }

    public void SubmitPin (string pin) {
      Otp = pin;
      // A null pin becomes an empty string, so Otp is never null once a code has been submitted.
      if (pin == null) {
        Otp = "";
      }
      Submit();
    }

    public override string ToString () {
      return $"Message: {Message}, RemedyProperties: {RemedyProperties}, RadiusState: {RadiusState}, Otp: {Otp}";
    }

    protected override void SubmitResponse (LiveOtpActionContract contract) {
      Log.Trace ("[FeedTask: otpAction]");
      SubmitPin (contract.Pin);
    }

    override protected LiveOtpActionContract CreateRemedyContract () {
      Log.Debug ("[Contract: otpAction]");
      return new LiveOtpActionContract(Message, ExtraErrorMessage, Push, FIDO2, ShowSuccessfulCheck);
    }

    /// <summary>
    /// Only sets Canceled on each task that is present; the task references stay in place.
    /// </summary>
    public void StopTask () {
      if (PushTask != null) {
        PushTask.Canceled = true;
      }
      if (FIDO2Task != null) {
        FIDO2Task.Canceled = true;
      }
    }
  }
}
