using Shared.Client.Logic.Components.Remedy.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Remedy that carries a reason message with its properties and action identifier.
    /// </summary>
    public class RemedyReason
    {
        public RemedyReason(string message, RemedyProperties remedyProperties, string actionIdentifier)
        {
            Message = message;
            RemedyProperties = remedyProperties;
            ActionIdentifier = actionIdentifier;
        }

        public string Message { get; }

        public RemedyProperties RemedyProperties { get; }

        public string ActionIdentifier { get; }
    }
}
