namespace Shared.Client.Logic.Components.Ui
{
    public interface ILoginAction : IAction
    {
    }
}
