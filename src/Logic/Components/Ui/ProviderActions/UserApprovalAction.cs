using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// The approval contract declares no data members, so nothing is read from it before
    /// submitting.
    /// </summary>
    public class UserApprovalAction : Action<LiveUserApprovalContract>
    {
        internal override LiveUserApprovalContract CreateContract()
        {
            Log.Debug("[Contract: userApprovalAction]");
            return new LiveUserApprovalContract();
        }

        protected override void SubmitResponse(LiveUserApprovalContract contract)
        {
            Log.Trace("[FeedTask: userApprovalAction]");
            Submit();
        }
    }
}
