namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// Carries only the password warning, not the rest of an AuthenticationResponse.
    /// </summary>
    public class PostAuthenticationResponse
    {
        public PasswordWarning PasswordWarning { get; set; }
    }
}
