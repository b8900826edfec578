using Shared.Debug;
using Shared.Client.Service.AppConnection.Contracts;
namespace Shared.Client.Logic.Components.Ui.ProviderActions {

  /// <summary>
  /// Update notice step; tells the screen the update state and the link to the new client.
  /// </summary>
  public class NewClientUpdateAction : RemedyAction<LiveNewClientUpdateContract> {

    /// <summary>
    /// Tell the newClientUpdate page the current state of the update
    /// </summary>
    public NewClientUpdateState UpdateState { get; set; }

    /// <summary>
    /// Tell the newClientUpdate page the new client link
    /// </summary>
    public string UpdateLink { get; set; }

    protected override void SubmitResponse (LiveNewClientUpdateContract contract) {
      // The reply only acknowledges the notice.
      Submit();
    }

    override protected LiveNewClientUpdateContract CreateRemedyContract () {
      Log.Debug ("[Contract: NewClientUpdateAction]");
      return new LiveNewClientUpdateContract {
        UpdateState = UpdateState.ToString(),
        UpdateLink = UpdateLink,
      };
    }
  }
}
