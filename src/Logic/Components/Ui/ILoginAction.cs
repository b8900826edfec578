using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// PlapResponse receives the configurator manager to answer with.
    /// </summary>
    public interface ILoginAction : IAction
    {
        void PlapResponse(IConfiguratorManager configurationManager);
    }
}
