namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Takes any object to save.
    /// </summary>
    public interface ILiveApp
    {
        void Save(object data);
    }
}
