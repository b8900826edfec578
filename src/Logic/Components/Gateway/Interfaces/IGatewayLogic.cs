namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    /// <summary>
    /// Has no members. IGatewayLogicFactory hands it out as an opaque handle.
    /// </summary>
    public interface IGatewayLogic
    {
    }
}
