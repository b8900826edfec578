using System;
using System.Linq;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Holds the claims token and the authorization data. Expiry times override the stored
    /// validity: an expired token reads Expired whatever value was set.
    /// </summary>
    public class TokenProvider : ITokenProvider
    {
        public event Action<ClaimsToken> OnClaimsTokenUpdated;
        public event Action<AuthorizationData> OnEntitlementTokensUpdated;

        private readonly object _lock = new object();
        private ClaimsToken _claimsToken;
        private AuthorizationData _authorizationData;
        private TokenValidity _claimsTokenValidity = TokenValidity.Expired;
        private TokenValidity _entitlementTokensValidity = TokenValidity.Expired;

        public ClaimsToken ClaimsToken
        {
            get
            {
                lock (_lock)
                {
                    // Expired tokens are hidden, so callers get null rather than a stale token.
                    return ClaimsTokenValidity == TokenValidity.Expired ? null : _claimsToken;
                }
            }
            set
            {
                lock (_lock)
                {
                    _claimsToken = value;
                    // Setting a token marks it Valid. The event fires only after the lock is
                    // released.
                    _claimsTokenValidity = TokenValidity.Valid;
                }
                OnClaimsTokenUpdated?.Invoke(value);
            }
        }

        public AuthorizationData AuthorizationData
        {
            get
            {
                lock (_lock)
                {
                    return _authorizationData;
                }
            }
            set
            {
                lock (_lock)
                {
                    _authorizationData = value;
                    _entitlementTokensValidity = TokenValidity.Valid;
                }
                OnEntitlementTokensUpdated?.Invoke(value);
            }
        }

        public TokenValidity ClaimsTokenValidity
        {
            get
            {
                lock (_lock)
                {
                    // A missing token or info counts as Expired. IsUp is true once the expiry time
                    // has passed.
                    return _claimsToken?.Info == null || IsUp(_claimsToken.Info.Expires)
                        ? TokenValidity.Expired
                        : _claimsTokenValidity;
                }
            }
            set
            {
                lock (_lock)
                {
                    _claimsTokenValidity = value;
                }
            }
        }

        public TokenValidity EntitlementTokensValidity
        {
            get
            {
                lock (_lock)
                {
                    var tokens = _authorizationData?.Tokens;
                    // An empty list, or any single expired token, makes the whole set Expired.
                    return tokens == null || tokens.Count == 0 || tokens.Any(token => IsUp(token.Expires))
                        ? TokenValidity.Expired
                        : _entitlementTokensValidity;
                }
            }
            set
            {
                lock (_lock)
                {
                    _entitlementTokensValidity = value;
                }
            }
        }

        public EntitlementToken GetEntitlementToken(string siteName)
        {
            lock (_lock)
            {
                var token = _authorizationData?.Tokens.Find(t => t.SiteInfo?.Name == siteName);
                // Expired tokens are reported as absent.
                return token == null || IsUp(token.Expires) ? null : token;
            }
        }

        public void UpdateTokenId(string tokenId, int timeLeft)
        {
            // A negative timeLeft is clamped to 0, so the token reads as expired at once. For
            // example, timeLeft 300 sets the expiry five minutes from now.
            var expires = DateTime.UtcNow.AddSeconds(Math.Max(0, timeLeft));
            lock (_lock)
            {
                if (_claimsToken?.Info != null && _claimsToken.Info.TokenId == tokenId)
                {
                    _claimsToken.Info.Expires = expires;
                }
                // Every entitlement token with this id is updated, as well as a matching claims
                // token.
                var tokens = _authorizationData?.Tokens.Where(token => token.TokenId == tokenId);
                foreach (var token in tokens ?? Enumerable.Empty<EntitlementToken>())
                {
                    token.Expires = expires;
                }
            }
        }

        public void CleanUp()
        {
            lock (_lock)
            {
                // Stored validity is reset too, so a token must be set again before it reads
                // Valid.
                _claimsToken = null;
                _authorizationData = null;
                _claimsTokenValidity = TokenValidity.Expired;
                _entitlementTokensValidity = TokenValidity.Expired;
            }
        }

        private static bool IsUp(DateTime expires)
        {
            return expires <= DateTime.UtcNow;
        }
    }
}
