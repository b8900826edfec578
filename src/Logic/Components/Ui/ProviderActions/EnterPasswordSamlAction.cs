/*
 * Prompts for a password as a remedy step, sending a Name together with the message and
 * success-check flag in its contract. The reply contract is not read: receiving it just submits,
 * so no password passes through this class.
 */
using Shared.Debug;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
  
  public class EnterPasswordSamlAction : RemedyAction<LiveEnterPasswordSamlActionContract> {
    
    public RemedyProperties RemedyProperties { get; }
    
    public string Name { get; }

    public EnterPasswordSamlAction (string name, string message, RemedyProperties remedyProperties) : base(message)  {
      Name = name;
      RemedyProperties = remedyProperties;
    }

    protected override void SubmitResponse (LiveEnterPasswordSamlActionContract contract) {
      Log.Trace ("[FeedTask: EnterPasswordSamlAction]");
      Submit();
    }

    override protected LiveEnterPasswordSamlActionContract CreateRemedyContract () {
      Log.Debug ("[Contract: enterPasswordSaml]");
      return new LiveEnterPasswordSamlActionContract(Name, Message, ShowSuccessfulCheck);
    }
  }
}
