namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Receives every new UI model and sends it to the connected UIs.
    /// </summary>
    public interface ILiveApp
    {
        void Save(object data);
    }
}
