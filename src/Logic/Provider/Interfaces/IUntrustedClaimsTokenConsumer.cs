using System;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface IUntrustedClaimsTokenConsumer
    {
        event Action<UntrustedClaimsToken> OnUntrustedClaimsTokenUpdated;

        UntrustedClaimsToken UntrustedClaimsToken { get; }
    }
}
