/*
 * Immutable value type describing one gateway, serialized through DataContract under the keys id,
 * address, protocol and weight, with value equality and hashing over all four fields.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    [DataContract]
    public struct Gateway
    {
        /// <summary>
        /// Unique id for Gateway.
        /// </summary>
        [DataMember(Name = "id")]
        public readonly string Id;

        /// <summary>
        /// The hostname of the gateway.
        /// </summary>
        [DataMember(Name = "address")]
        public readonly string Address;

        [DataMember(Name = "protocol")]
        public readonly string Protocol;

        [DataMember(Name = "weight")]
        public readonly int Weight;

        public Gateway(string id,
                       string address,
                       string protocol,
                       int weight)
        {
            Id = id;
            Address = address;
            Protocol = protocol;
            Weight = weight;
        }

        public override string ToString()
        {
            return string.Format("Id: {0}, Address: {1}, Protocol: {2}, Weight: {3}", Id, Address, Protocol, Weight);
        }

        /// <summary>
        /// string.Equals here is ordinal and treats null as equal to null; this overload is
        /// private, so callers reach it through Equals(object) or the operators.
        /// </summary>
        private bool Equals(Gateway other)
        {
            return Weight == other.Weight
                   && string.Equals(Protocol, other.Protocol)
                   && string.Equals(Address, other.Address)
                   && string.Equals(Id, other.Id);
        }

        public override bool Equals(object obj)
        {
            // Null and any object that is not a boxed Gateway give false.
            if (!(obj is Gateway)) return false;
            return Equals((Gateway)obj);
        }

        /// <summary>
        /// Equal gateways hash alike because the same four fields are combined. The running value
        /// starts at Weight, and for Protocol, Address and Id in turn it is multiplied by 397 and
        /// XOR-ed with that string's hash, or 0 for null. Example: Weight 2 with all strings null
        /// gives 2×397×397×397 = 125141546. Overflow wraps in C#'s default unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = Weight;
            hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Address != null ? Address.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
            return hashCode;
        }

        /// <summary>
        /// Both operators compare all four fields by value, so two default Gateway values are
        /// equal.
        /// </summary>
        public static bool operator ==(Gateway left, Gateway right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Gateway left, Gateway right)
        {
            return !left.Equals(right);
        }
    }
}
