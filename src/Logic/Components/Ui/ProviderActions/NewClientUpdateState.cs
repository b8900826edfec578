namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Stages of a client update.
    /// </summary>
    public enum NewClientUpdateState
    {
        Available,
        Downloading,
        Installing,
        Finished,
        Failed
    }
}
