/*
 * Offers a list of identity providers and records which one the user or the service configuration
 * chose. The chosen name goes into SelectedProviderName, while the contract reports the selection
 * from the separate SelectListProvider field, so the two stay independent unless both are set.
 */
using System.Collections.Generic;
using System.Linq;

using Shared.Client.App.Interfaces;
using Shared.Debug;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {

  public class IdentityProviderAction : LoginAction<LiveIdentityProviderContract> {

    public List<IdentityProvider> Providers { get; set; }

    public IdentityProvider SelectListProvider { get; set; }

    public string SelectedProviderName { get; set; }

    public string ValidationError { get; internal set; }

    public void Submit (string selectedProvider, bool gotoControllerUrl = false, bool gotoProvider = false) {
      SelectedProviderName = selectedProvider;
      SubmitWithLinks(gotoControllerUrl, gotoProvider);
    }

    override public List<ErrorMessage> GetErrorMessages () {
      return ErrorMessage.CreateErrorMessagesList(
        ErrorMessage,
        new ErrorMessage(ValidationError));
    }

    protected override void SubmitResponse (LiveIdentityProviderContract contract) {
      Log.Debug ($"provider '{contract.SelectedProvider}'");
      // The contract's GotoProvider flag is not forwarded, so on this path gotoProvider is always
      // false.
      Submit(contract.SelectedProvider, contract.GotoControllerUrl, false);
    }

    public override void ServiceResponse (IConfiguratorManager configurationManager) {
      // Only the configured provider name is used, with both navigation flags off.
      Submit(configurationManager.ServiceProvider, false);
    }

    /// <summary>
    /// A null Providers list gives null for both the name array and DefaultProvider; otherwise
    /// DefaultProvider is the first provider marked Default, or null if none is marked.
    /// </summary>
    override protected LiveIdentityProviderContract CreateLoginContract () {
      Log.Debug ("[Contract: identityProviderAction]");
      return new LiveIdentityProviderContract {
        ValidationErrorMessage = ValidationError,
        Providers = Providers?.Select(p => p.GetName()).ToArray(),
        DefaultProvider = Providers?.Find(p => p.Default)?.GetName(),
        SelectedProvider = SelectListProvider?.GetName(),
      };
    }
  }
}
