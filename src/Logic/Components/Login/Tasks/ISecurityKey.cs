namespace Shared.Client.Logic.Components.Login.Tasks
{
    /// <summary>
    /// A FIDO2 security key attached to the device.
    /// </summary>
    public interface ISecurityKey
    {
        /// <summary>
        /// The key's signed assertion over the challenge, made with the credential registered for
        /// the relying party. Throws IOException when no key answers.
        /// </summary>
        string Sign(string relyingParty, string credentialId, string challenge);
    }
}
