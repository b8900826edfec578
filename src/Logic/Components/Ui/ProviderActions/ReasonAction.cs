/*
 * Asks the user for a reason as a remedy step; a reply contract is unpacked into SubmitReason,
 * which stores the text before submitting. ClaimsSuffix is fixed at construction and, like the
 * entered Reason, is not part of the outgoing contract, which holds only the message and the
 * success-check flag.
 */
using Shared.Debug;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {

  public class ReasonAction : RemedyAction<LiveReasonActionContract>  {
    
    public string ClaimsSuffix { get; }

    public string Reason { get; set; }

    public ReasonAction (string claimsSuffix, string message) : base(message) {
      ClaimsSuffix = claimsSuffix;
    }

    public void SubmitReason (string reason) {
      Reason = reason;
      Submit();
    }

    public override string ToString () {
      return $"ClaimsSuffix: {ClaimsSuffix}, Message: {Message}, Reason: {Reason}";
    }

    protected override void SubmitResponse (LiveReasonActionContract contract) {
      Log.Trace ("[FeedTask: reasonAction]");
      SubmitReason(contract.Reason);
    }

    override protected LiveReasonActionContract CreateRemedyContract () {
      Log.Debug ("[Contract: reasonAction]");
      return new LiveReasonActionContract(Message, ShowSuccessfulCheck);
    }
  }
}
