namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    /// <summary>
    /// Has no members. Types only mark themselves with it.
    /// </summary>
    public interface IControllerApi
    {
    }
}
