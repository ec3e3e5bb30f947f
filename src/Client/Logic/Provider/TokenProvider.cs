using System;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Holds the tokens of one session and raises the token events when they are set. A new token is
/// Valid; reading a validity also applies the token's times (TokenValidityRule), so a token turns
/// Expiring and then Expired by itself.
/// </summary>
public class TokenProvider : ITokenProvider
{
    private ClaimsToken _claimsToken;
    private AuthenticationData _authenticationData;
    private AuthorizationData _authorizationData;
    private TokenValidity _claimsTokenValidity;
    private TokenValidity _entitlementTokensValidity;

    public event Action<ClaimsToken> OnClaimsTokenUpdated;
    public event Action OnClaimsTokenExpired;
    public event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;

    public ClaimsToken ClaimsToken
    {
        get => _claimsToken;
        set
        {
            _claimsToken = value;
            if (value != null)
            {
                _claimsTokenValidity = TokenValidity.Valid;
                OnClaimsTokenUpdated?.Invoke(value);
            }
        }
    }

    /// <summary>
    /// Setting what an authentication returned also sets its claims token.
    /// </summary>
    public AuthenticationData AuthenticationData
    {
        get => _authenticationData;
        set
        {
            _authenticationData = value;
            if (value?.ClaimsToken != null)
            {
                ClaimsToken = value.ClaimsToken;
            }
        }
    }

    public AuthorizationData AuthorizationData
    {
        get => _authorizationData;
        set
        {
            _authorizationData = value;
            if (value != null)
            {
                _entitlementTokensValidity = TokenValidity.Valid;
                _ = AsyncEvent.InvokeAsync(OnEntitlementTokensUpdated, value);
            }
        }
    }

    public TokenValidity ClaimsTokenValidity
    {
        get
        {
            var info = _claimsToken?.Info;
            var timed = info == null
                ? TokenValidity.Valid
                : TokenValidityRule.At(info.IssuedAt, info.Expires, DateTimeOffset.UtcNow);
            if (timed > _claimsTokenValidity)
            {
                ClaimsTokenValidity = timed;
            }

            return _claimsTokenValidity;
        }
        set
        {
            _claimsTokenValidity = value;
            if (value == TokenValidity.Expired)
            {
                OnClaimsTokenExpired?.Invoke();
            }
        }
    }

    public TokenValidity EntitlementTokensValidity
    {
        get
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var token in _authorizationData?.Tokens ?? [])
            {
                var timed = TokenValidityRule.At(token.TokenInfo.IssuedAt, token.TokenInfo.Expires, now);
                if (timed > _entitlementTokensValidity)
                {
                    _entitlementTokensValidity = timed;
                }
            }

            return _entitlementTokensValidity;
        }
        set => _entitlementTokensValidity = value;
    }

    /// <summary>
    /// The entitlement token of the site with this name, or null.
    /// </summary>
    public EntitlementToken? GetEntitlementToken(string siteName)
    {
        return _authorizationData?.Tokens.FirstOrDefault(token => token.SiteInfo?.Name == siteName);
    }

    /// <summary>
    /// Forgets the tokens; no event is raised.
    /// </summary>
    public void CleanUp()
    {
        _claimsToken = null;
        _authorizationData = null;
        _claimsTokenValidity = TokenValidity.Valid;
        _entitlementTokensValidity = TokenValidity.Valid;
    }
}
