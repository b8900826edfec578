namespace Shared.Client.Logic.IdentityProviders.Interfaces
{
    public interface IRememberMe
    {
        /// <summary>
        /// Lets callers set the flag without knowing the provider type; CredentialProvider keeps it
        /// in RememberMe.
        /// </summary>
        void SetRememberMe(bool rememberMe);
    }
}
