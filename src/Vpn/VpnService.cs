using System.Collections.Generic;

namespace Shared.Client.Vpn
{
    /// <summary>
    /// A site as shown in the service list: its name, whether it is connected and through which
    /// gateway.
    /// </summary>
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
        /// Same count and, in the same order, the same Name, Connected and ConnectedGateway. Two
        /// null lists are equal; a null list never equals a non-null one.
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
