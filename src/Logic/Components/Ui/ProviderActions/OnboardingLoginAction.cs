/*
 * Base for onboarding login steps that refuse the service-driven path: ServiceResponse, reached
 * through PlapResponse, throws OnboardingProviderNotSupportedException instead of the base class's
 * ProviderNotSupportedException.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {

  public abstract class OnboardingLoginAction<TContract> : LoginAction<TContract> where TContract : LiveLoginContract {
    public override void ServiceResponse (IConfiguratorManager configurationManager) {
      throw new OnboardingProviderNotSupportedException("On-boarding with two-factor authentication is not supported");
    }
  }
}
