using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// Two settings are equal when the block flag matches and both lists match in order, compared
    /// ordinally. A null list equals only another null list, not an empty one.
    /// </summary>
    public struct DnsSettings : IEquatable<DnsSettings>
    {
        public List<string> DnsServers { get; }
        public List<string> DnsSearchDomains { get; }
        public bool BlockLocalDnsRequests { get; }

        public DnsSettings(List<string> dnsServers, List<string> dnsSearchDomains, bool blockLocalDnsRequests)
        {
            // The lists are copied, so later changes to the caller's lists do not alter these
            // settings or their hash.
            DnsServers = dnsServers == null ? null : new List<string>(dnsServers);
            DnsSearchDomains = dnsSearchDomains == null ? null : new List<string>(dnsSearchDomains);
            BlockLocalDnsRequests = blockLocalDnsRequests;
        }

        public bool Equals(DnsSettings other)
        {
            return BlockLocalDnsRequests == other.BlockLocalDnsRequests
                   && ListEquals(DnsServers, other.DnsServers)
                   && ListEquals(DnsSearchDomains, other.DnsSearchDomains);
        }

        public override bool Equals(object obj)
        {
            return obj is DnsSettings other && Equals(other);
        }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(BlockLocalDnsRequests);
            AddList(ref hash, DnsServers);
            AddList(ref hash, DnsSearchDomains);
            return hash.ToHashCode();
        }

        public static bool operator ==(DnsSettings left, DnsSettings right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(DnsSettings left, DnsSettings right)
        {
            return !left.Equals(right);
        }

        private static bool ListEquals(List<string> left, List<string> right)
        {
            if (left == null || right == null)
            {
                return left == null && right == null;
            }
            return left.SequenceEqual(right, StringComparer.Ordinal);
        }

        private static void AddList(ref HashCode hash, List<string> list)
        {
            if (list == null)
            {
                // -1 marks a null list, so it hashes apart from an empty list, which adds count 0.
                hash.Add(-1);
                return;
            }
            hash.Add(list.Count);
            foreach (var item in list)
            {
                // Ordinal hashing matches the ordinal comparison in ListEquals, so equal values
                // get equal hashes.
                hash.Add(item, StringComparer.Ordinal);
            }
        }
    }
}
