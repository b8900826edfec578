using System;

namespace Shared.Client.Tokens
{
    public class EntitlementGatewayInfo
    {
        public string Name { get; set; }
        /// <summary>
        /// TokenParser builds this with new Uri(string), so it is always absolute.
        /// </summary>
        public Uri ControlChannelUrl { get; set; }
    }
}
