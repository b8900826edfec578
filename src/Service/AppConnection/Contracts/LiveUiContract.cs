using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Service.AppConnection.Contracts
{
    /// <summary>
    /// The whole UI model, sent again on every change. Services holds LiveServiceContract items
    /// and Tasks LiveActionContract items; both are typed object so the model can be read back.
    /// </summary>
    [DataContract]
    public class LiveUiContract
    {
        [DataMember(Name = "controllerUrl")]
        public string ControllerUrl;
        [DataMember(Name = "identityProviderName")]
        public string IdentityProviderName;
        [DataMember(Name = "user")]
        public LiveUserContract User;
        /// <summary>
        /// Lower-cased ConnectionStatus name.
        /// </summary>
        [DataMember(Name = "status")]
        public string Status;
        [DataMember(Name = "statusMessage")]
        public string StatusMessage;
        [DataMember(Name = "services")]
        public List<object> Services = new List<object>();
        [DataMember(Name = "entitlements")]
        public List<LiveEntitlementsInfo> Entitlements;
        [DataMember(Name = "versions")]
        public LiveProductVersionsContract Versions;
        [DataMember(Name = "settings")]
        public LiveAppSettingsContract Settings;
        [DataMember(Name = "ringfenceRules")]
        public List<RingfenceRuleContract> RingfenceRules;
        [DataMember(Name = "tunService")]
        public LiveTunServiceContract LiveTunServiceContract;
        [DataMember(Name = "hasPendingVersionUpdate")]
        public bool HasPendingVersionUpdate;
        [DataMember(Name = "tasks")]
        public List<object> Tasks = new List<object>();
    }
}
