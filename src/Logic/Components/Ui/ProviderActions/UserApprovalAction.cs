using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Asks the user once to approve the client; any reply counts as approval.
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
