namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Gateway request to show a message to the user.
    /// </summary>
    public class RemedyDisplayMessage
    {
        public RemedyDisplayMessage(string message, string actionIdentifier)
        {
            Message = message;
            ActionIdentifier = actionIdentifier;
        }

        public string Message { get; }

        public string ActionIdentifier { get; }
    }
}
