namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// A message for display, plus the action identifier it belongs to.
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
