using System;

namespace Shared.Client.Logic.Components.Remedy.Types
{
    public class RemedyProperties
    {
        public string ClaimSuffix { get; }
        public Guid ProviderId { get; }

        public RemedyProperties(string claimSuffix, Guid providerId)
        {
            ClaimSuffix = claimSuffix;
            ProviderId = providerId;
        }

        /// <summary>
        /// A provider id that does not parse, including null, becomes Guid.Empty instead of
        /// throwing.
        /// </summary>
        public RemedyProperties(string claimSuffix, string providerId)
            : this(claimSuffix, Guid.TryParse(providerId, out var id) ? id : Guid.Empty)
        {
        }

        public override string ToString()
        {
            return $"ClaimSuffix: {ClaimSuffix}, ProviderId: {ProviderId}";
        }
    }
}
