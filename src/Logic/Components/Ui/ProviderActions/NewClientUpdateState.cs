namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Steps of a client update as shown on the update page; sent by member name.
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
