namespace Shared.Client.Logic.Components.Remedy.Interfaces
{
    /// <summary>
    /// Declares no members, so implementing it adds no obligations.
    /// </summary>
    public interface IRemedyActionHandler
    {
    }
}
