namespace Shared.Client.Logic.Components.Remedy.Interfaces
{
    /// <summary>
    /// Marker for items the action life cycle logic shows to the user.
    /// </summary>
    public interface IConsumable
    {
    }
}
