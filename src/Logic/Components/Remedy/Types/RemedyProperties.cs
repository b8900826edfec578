using System;

namespace Shared.Client.Logic.Components.Remedy.Types
{
    /// <summary>
    /// Which claim a remedy satisfies and which identity provider answers it.
    /// </summary>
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
        /// An id that is not a GUID gives Guid.Empty.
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
