/*
 * Base for login steps: it keeps the navigation flags and shared login state, and builds every
 * login contract by letting the subclass create it and then stamping on the common fields.
 * Service-driven logins enter through PlapResponse, which forwards to ServiceResponse; subclasses
 * that support that path override it, and the default throws ProviderNotSupportedException.
 */
using System;

using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Url;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
  public abstract class LoginAction <TContract> : Action<TContract>, ILoginAction where TContract : LiveLoginContract {

    abstract protected TContract CreateLoginContract ();

    public bool GotoProvider { get; set; }

    public bool GotoControllerUrl { get; set; }

    public bool GotoAuthentication { get; set; }

    public bool WizardEnabled { get; set; } = true;

    public string IdentityProviderName { get; set; }

    public Uri ControllerUrl { get; set; }

    public bool Authenticating { get; set; }

    public void SubmitWithLinks (bool gotoControllerUrl, bool gotoProvider = false) {
      GotoControllerUrl = gotoControllerUrl;
      GotoProvider = gotoProvider;
      Submit();
    }

    internal override TContract CreateContract () {
      var contract = CreateLoginContract();
      contract.IdentityProviderName = IdentityProviderName;
      // Keeps a URL the subclass already set, as ControllerUrlAction does with the typed text;
      // otherwise uses the user-facing form of ControllerUrl.
      contract.InputtedControllerUrl = contract.InputtedControllerUrl ?? UrlFormatter.UserifyControllerUrl(ControllerUrl);
      contract.Authenticating = Authenticating;
      contract.WizardEnabled = WizardEnabled;
      return contract;
    }

    public void PlapResponse (IConfiguratorManager configurationManager) {
      ServiceResponse(configurationManager);
    }

    virtual public void ServiceResponse (IConfiguratorManager configurationManager) {
      throw new ProviderNotSupportedException("Identity provider is not supported");
    }
  }
}
