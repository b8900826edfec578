/*
 * Describes entitlements as a site name and connected gateway plus a list of entries. Each entry
 * has a display name, string conditions and a list of actions. Each action holds an action name, a
 * subtype, and host, port and type lists. No list property has an initializer, so each is null
 * until the deserializer or a caller assigns it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection
{
    [DataContract]
    public class LiveEntitlementsInfo
    {
        [DataMember(Name = "siteName")]
        public string SiteName { get; set; }

        [DataMember(Name = "connectedGateway")]
        public string ConnectedGateway { get; set; }

        [DataMember(Name = "entitlements")]
        public List<LiveEntitlementEntryContract> Entitlements { get; set; }
    }

    [DataContract]
    public class LiveEntitlementEntryContract
    {
        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "actions")]
        public List<LiveEntitlementActionContract> Actions { get; set; }

        [DataMember(Name = "conditions")]
        public List<string> Conditions { get; set; }
    }

    [DataContract]
    public class LiveEntitlementActionContract
    {
        [DataMember(Name = "action")]
        public string Action { get; set; }

        [DataMember(Name = "subtype")]
        public string Subtype { get; set; }

        [DataMember(Name = "hosts")]
        public List<string> Hosts { get; set; }

        /// <summary>
        /// Ports are kept as strings rather than numbers, exactly as sent.
        /// </summary>
        [DataMember(Name = "ports")]
        public List<string> Ports { get; set; }

        [DataMember(Name = "types")]
        public List<string> Types { get; set; }
    }
}
