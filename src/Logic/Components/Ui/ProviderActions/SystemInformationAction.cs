using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class SystemInformationAction : Action<LiveSystemInformationContract>
    {
        public string Message { get; }
        /// <summary>
        /// Calls CreateContract on every read to get the concrete contract type.
        /// </summary>
        public override System.Type ContractType => CreateContract().GetType();

        protected SystemInformationAction(string message)
        {
            Message = message;
        }

        protected override void SubmitResponse(LiveSystemInformationContract contract)
        {
            Log.Trace("[FeedTask: systemInformationAction]");
            Submit();
        }
    }
}
