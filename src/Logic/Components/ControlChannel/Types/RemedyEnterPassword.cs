using Shared.Client.Logic.Components.Remedy.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Gateway request to enter the password again.
    /// </summary>
    public class RemedyEnterPassword
    {
        public RemedyEnterPassword(string message, RemedyProperties remedyProperties, string actionIdentifier)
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
