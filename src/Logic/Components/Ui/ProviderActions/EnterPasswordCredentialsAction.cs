/*
 * Asks for a password as a remedy step and keeps the entered value in Password, which only
 * SubmitPassword sets. A reply contract is unpacked into SubmitPassword, so the value is stored
 * before the base Submit runs. The outgoing contract carries only the message and the
 * success-check flag, never the password, and a null password is kept as null.
 */
using Shared.Debug;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {

  public class EnterPasswordCredentialsAction : RemedyAction<LiveEnterPasswordCredentialsActionContract> {
    
    public RemedyProperties RemedyProperties { get; }

    public string Password { get; private set; }

    public EnterPasswordCredentialsAction (string message, RemedyProperties remedyProperties) : base(message)  {
      RemedyProperties = remedyProperties;
    }

    public void SubmitPassword (string password) {
      Password = password;
      Submit();
    }

    public override string ToString () {
      return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: {Password}";
    }

    protected override void SubmitResponse (LiveEnterPasswordCredentialsActionContract contract) {
      Log.Trace ("[FeedTask: EnterPasswordCredentialAction]");
      SubmitPassword (contract.Password);
    }

    override protected LiveEnterPasswordCredentialsActionContract CreateRemedyContract () {
      Log.Debug ("[Contract: enterPasswordCredential]");
      return new LiveEnterPasswordCredentialsActionContract(Message, ShowSuccessfulCheck);
    }
  }
}
