/*
 * Collects a username, password and remember-me choice, either from a submitted contract or from
 * stored service credentials, and sends them back in a contract with any credentials error. Both
 * paths go through the public Submit, which stores the values before SubmitWithLinks records the
 * navigation flags and submits.
 */
using System.Collections.Generic;

using Shared.Client.App.Interfaces;
using Shared.Debug;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {

  public class CredentialsLoginAction : AuthenticationLoginAction<LiveCredentialProviderContract> {
    
    public string Username { get; set; }

    public string Password { get; set; }

    public bool RememberMe { get; set; }

    public bool CredentialStorageAvailable { get; set; }

    public ErrorMessage CredentialsErrorMessage { get; set; }

    public void Submit (string username, string password, bool rememberMe, bool gotoControllerUrl = false, bool gotoProvider = false, bool credentialStorageAvailable = true) {
      Username = username;
      Password = password;
      RememberMe = rememberMe;
      CredentialStorageAvailable = credentialStorageAvailable;
      SubmitWithLinks(gotoControllerUrl, gotoProvider);
    }

    override public List<ErrorMessage> GetErrorMessages () {
      return ErrorMessage.CreateErrorMessagesList(ErrorMessage, CredentialsErrorMessage);
    }

    protected override void SubmitResponse (LiveCredentialProviderContract contract) {
      Log.Trace ("[FeedTask: credentialsAction]");
      // The password is masked in the log line; only the username and remember-me flag are
      // written.
      Log.Debug ($"username '{contract.Username}', password '*****', rememberMe '{contract.RememberMe}'");
      // Storage availability is passed as true here rather than read from the contract.
      Submit(contract.Username, contract.Password, contract.RememberMe, contract.GotoControllerUrl, contract.GotoProvider, true);
    }

    public override void ServiceResponse (IConfiguratorManager configurationManager) {
      var credentials = configurationManager.GetCredentials();
      // Stored credentials are submitted with remember-me on, and the defaults turn both
      // navigation flags off and mark credential storage available.
      Submit(credentials.Username, credentials.Password, true);
    }

    /// <summary>
    /// The error text is sent only when HasError says CredentialsErrorMessage holds one; otherwise
    /// the field is null.
    /// </summary>
    override protected LiveCredentialProviderContract CreateLoginContract () {
      Log.Debug ("[Contract: credentialLoginAction]");
      return new LiveCredentialProviderContract {
        Username = Username,
        Password = Password,
        RememberMe = RememberMe,
        CredentialStorageAvailable = CredentialStorageAvailable,
        CredentialsErrorMessage = ErrorMessage.HasError(CredentialsErrorMessage) ? CredentialsErrorMessage.Message : null,
      };
    }
  }
}
