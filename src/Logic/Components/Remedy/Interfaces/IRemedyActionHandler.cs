namespace Shared.Client.Logic.Components.Remedy.Interfaces
{
    /// <summary>
    /// Marker for the component that validates remedy answers with the controller.
    /// </summary>
    public interface IRemedyActionHandler
    {
    }
}
