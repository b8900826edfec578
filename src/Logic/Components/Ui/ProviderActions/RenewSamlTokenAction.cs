using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class RenewSamlTokenAction : Action<LiveRenewSamlTokenContract>
    {
        public string ProviderName { get; }

        public int TimeLeft { get; }

        public RenewSamlTokenAction(string providerName, int timeLeft)
        {
            ProviderName = providerName;
            TimeLeft = timeLeft;
        }

        internal override LiveRenewSamlTokenContract CreateContract()
        {
            Log.Debug("[Contract: renewSamlTokenAction]");
            return new LiveRenewSamlTokenContract
            {
                ProviderName = ProviderName,
                TimeLeft = TimeLeft
            };
        }

        /// <summary>
        /// The response content is ignored. Any response submits the action.
        /// </summary>
        protected override void SubmitResponse(LiveRenewSamlTokenContract contract)
        {
            Log.Trace("[FeedTask: renewSamlTokenAction]");
            Submit();
        }
    }
}
