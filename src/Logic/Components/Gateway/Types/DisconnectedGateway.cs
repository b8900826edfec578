/*
 * Data contract naming a site and a gateway, serialized under the keys site-id and gw-id. Its id
 * member is always set to the same fixed literal, whatever arguments are passed.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    [DataContract]
    public class DisconnectedGateway
    {
        [DataMember(Name = "id")]
        public readonly string ConfigId;

        [DataMember(Name = "site-id")]
        public readonly string SiteId;

        [DataMember(Name = "gw-id")]
        public readonly string GatewayId;

        public DisconnectedGateway(string siteId,
                                   string gatewayId)
        {
            ConfigId = "staticid";
            SiteId = siteId;
            GatewayId = gatewayId;
        }
    }
}
