namespace Shared.Client.Logic.Components.UserApproval
{
    public interface IUserApprovalLogic
    {
        void ShowUserApprovalIfNeeded();
    }
}
