/*
 * Shows a plain message and completes when the user acknowledges it. The reply contract carries
 * nothing this class reads, so SubmitResponse just submits, and the outgoing contract holds only
 * the message.
 */
using Shared.Debug;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {

  public class DisplayMessageAction : RemedyAction<LiveDisplayMesssageActionContract> {

    public DisplayMessageAction (string message) : base(message) { }

    public void Ok () { }

    public override string ToString () {
      return $"Message: {Message}";
    }

    protected override void SubmitResponse (LiveDisplayMesssageActionContract contract) {
      Log.Trace("[FeedTask: displayMessage]");
      Submit();
    }

    override protected LiveDisplayMesssageActionContract CreateRemedyContract () {
      Log.Debug ("[Contract: displayMessageAction]");
      return new LiveDisplayMesssageActionContract(Message);
    }
  }
}
