using System.Collections.Generic;

namespace Shared.Client.Vpn
{
    public class VpnService
    {
        public string Name { get; set; }

        public bool Connected { get; set; }

        public string ConnectedGateway { get; set; }

        public VpnService()
        {
        }

        public VpnService(string name, bool connected, string connectedGateway)
        {
            Name = name;
            Connected = connected;
            ConnectedGateway = connectedGateway;
        }

        /// <summary>
        /// Compares in order, so the same services in another order count as different. Two null
        /// lists are equal through the reference check, but one null list never equals a list.
        /// </summary>
        public static bool AreServicesEqual(List<VpnService> a, List<VpnService> b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (a == null || b == null || a.Count != b.Count)
            {
                return false;
            }

            for (var i = 0; i < a.Count; i++)
            {
                var left = a[i];
                var right = b[i];
                if (ReferenceEquals(left, right))
                {
                    continue;
                }

                // Names and gateways compare by ordinal value, and null differs from an empty
                // string. A null entry matches only a null entry at the same index.
                if (left == null || right == null
                    || left.Name != right.Name
                    || left.Connected != right.Connected
                    || left.ConnectedGateway != right.ConnectedGateway)
                {
                    return false;
                }
            }

            return true;
        }

        public override string ToString()
        {
            return $"Name: {Name}, Connected: {Connected}, ConnectedGateway: {ConnectedGateway}";
        }
    }
}
