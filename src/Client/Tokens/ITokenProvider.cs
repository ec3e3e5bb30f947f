using System;
using System.Threading.Tasks;

namespace Shared.Client.Tokens;

/// <summary>
/// Holds the tokens of one session and tells when they change.
/// </summary>
public interface ITokenProvider
{
    /// <summary>
    /// Raised when a new claims token is set.
    /// </summary>
    event Action<ClaimsToken> OnClaimsTokenUpdated;

    /// <summary>
    /// Raised when the claims token validity becomes Expired.
    /// </summary>
    event Action OnClaimsTokenExpired;

    /// <summary>
    /// Raised when new authorization data (entitlement tokens) is set.
    /// </summary>
    event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;

    ClaimsToken ClaimsToken { get; set; }

    AuthenticationData AuthenticationData { get; set; }

    AuthorizationData AuthorizationData { get; set; }

    TokenValidity ClaimsTokenValidity { get; set; }

    TokenValidity EntitlementTokensValidity { get; set; }

    EntitlementToken? GetEntitlementToken(string siteName);

    void CleanUp();
}
