using System;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Provider
{
    public class SiteStatusProviderFactory
    {
        private readonly ITokenProvider _tokenProvider;

        public SiteStatusProviderFactory(ITokenProvider tokenProvider)
        {
            _tokenProvider = tokenProvider;
        }

        public SiteStatusProvider Create(LoginData loginData)
        {
            throw new NotImplementedException();
        }
    }
}
