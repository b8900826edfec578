namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Declares no members; the factory hands out the concrete SiteStatusProvider.
    /// </summary>
    public interface ISiteStatusProvider
    {
    }
}
