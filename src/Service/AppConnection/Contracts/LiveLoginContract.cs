using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    /// <summary>
    /// Base for login steps: the shared provider, controller and wizard fields, and the navigation
    /// flags the UI sets to go back to an earlier step.
    /// </summary>
    [DataContract]
    public abstract class LiveLoginContract : LiveActionContract
    {
        [DataMember(Name = "identityProviderName")]
        public string IdentityProviderName;
        [DataMember(Name = "inputtedControllerUrl")]
        public string InputtedControllerUrl;
        [DataMember(Name = "authenticating")]
        public bool Authenticating;
        [DataMember(Name = "wizardEnabled")]
        public bool WizardEnabled;
        [DataMember(Name = "gotoControllerUrl")]
        public bool GotoControllerUrl;
        [DataMember(Name = "gotoProvider")]
        public bool GotoProvider;
    }
}
