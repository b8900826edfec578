namespace Shared.Client.Logic.Components.AutoUpdate
{
    public interface IVersionUpdateLogic
    {
        void TriggerVersionUpdate(string clientUpdateUrl);

        void CheckPostUpgrade();

        void ConfirmVersionUpdate();
    }
}
