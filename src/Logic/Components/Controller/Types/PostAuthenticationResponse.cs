namespace Shared.Client.Logic.Components.Controller.Types
{
    public class PostAuthenticationResponse
    {
        /// <summary>
        /// Null when the authentication carried no password warning.
        /// </summary>
        public PasswordWarning PasswordWarning { get; set; }
    }
}
