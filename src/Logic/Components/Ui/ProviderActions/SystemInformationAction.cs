using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Base for informational screens; any reply only acknowledges the message.
    /// </summary>
    public abstract class SystemInformationAction : Action<LiveSystemInformationContract>
    {
        public string Message { get; }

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
