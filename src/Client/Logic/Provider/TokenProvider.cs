using System;
using System.Threading.Tasks;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Holds the tokens of one session and raises the token events when they are set.
/// </summary>
public class TokenProvider : ITokenProvider
{
    private ClaimsToken _claimsToken;
    private AuthorizationData _authorizationData;
    private TokenValidity _claimsTokenValidity;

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
                OnClaimsTokenUpdated?.Invoke(value);
            }
        }
    }

    public AuthenticationData AuthenticationData { get; set; }

    public AuthorizationData AuthorizationData
    {
        get => _authorizationData;
        set
        {
            _authorizationData = value;
            if (value != null)
            {
                _ = AsyncEvent.InvokeAsync(OnEntitlementTokensUpdated, value);
            }
        }
    }

    public TokenValidity ClaimsTokenValidity
    {
        get => _claimsTokenValidity;
        set
        {
            _claimsTokenValidity = value;
            if (value == TokenValidity.Expired)
            {
                OnClaimsTokenExpired?.Invoke();
            }
        }
    }

    public TokenValidity EntitlementTokensValidity { get; set; }

    public EntitlementToken? GetEntitlementToken(string siteName)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public void CleanUp()
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }
}
