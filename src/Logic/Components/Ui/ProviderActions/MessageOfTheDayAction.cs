/*
 * Shows a message of the day and completes when the user acknowledges it. Ok does nothing, the
 * reply contract's contents are not read before submitting, and the outgoing contract holds only
 * the message.
 */
using Shared.Debug;
using Shared.Client.Service.AppConnection.Contracts;
namespace Shared.Client.Logic.Components.Ui.ProviderActions {

  public class MessageOfTheDayAction : RemedyAction<LiveMotdActionContract> {

    public MessageOfTheDayAction(string message) : base(message) { }

    public void Ok () { }

    public override string ToString () {
      return $"Message: {Message}";
    }

    protected override void SubmitResponse(LiveMotdActionContract contract) {
      Log.Trace ("[FeedTask: messageOfTheDay]");
      Submit();
    }

    override protected LiveMotdActionContract CreateRemedyContract () {
      Log.Debug ("[Contract: messageOfTheDayAction]");
      return new LiveMotdActionContract(Message);
    }
  }
}
