namespace Shared.Client.Logic.Components.Ui
{
    public interface IAuthenticationsAction : ILoginAction
    {
    }
}
