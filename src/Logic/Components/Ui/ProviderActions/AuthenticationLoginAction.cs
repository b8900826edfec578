/*
 * Marks a login action as an authentication action by adding IAuthenticationsAction to
 * LoginAction; it adds no behaviour of its own.
 */
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class AuthenticationLoginAction<TContract> : LoginAction<TContract>, IAuthenticationsAction where TContract : LiveLoginContract
    {
        protected AuthenticationLoginAction()
        {
        }
    }
}
