using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// What an authentication returned: the claims token and what comes with it.
/// </summary>
public class AuthenticationData
{
    public ClaimsToken ClaimsToken { get; set; }

    public string OnBoardingCookie { get; set; }

    public PasswordWarningContract PasswordWarning { get; set; }

    public List<OnDemandClaimContract> OnDemandClaims { get; set; }

    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; }

    public int InactivityTimeoutMinutes { get; set; }

    public bool NetworkInactivityTimeoutEnabled { get; set; }
}

/// <summary>
/// What an authorization returned: the entitlement tokens and the settings that come with them.
/// An empty token list means no entitlement.
/// </summary>
public class AuthorizationData
{
    public List<EntitlementToken> Tokens { get; set; } = [];

    public List<SiteEntitlements> SiteEntitlements { get; set; } = [];

    public List<object> RingfenceRules { get; set; }

    public string ProxyAutoConfigUrl { get; set; }

    public bool ProxyAutoConfigPersist { get; set; }

    public string TrustedNetworkCheckDnsSuffix { get; set; }

    public ControllerDefinedClientSettings ClientSettings { get; set; }

    public ProfileSettingsContract ProfileSettings { get; set; }

    public string HelpUrl { get; set; }

    public string MessageOfTheDay { get; set; }

    /// <summary>
    /// A claims token with refreshed groups, or null.
    /// </summary>
    public ClaimsToken ClaimsToken { get; set; }

    public string ClientUpdateUrl { get; set; }

    public bool ForceClientUpdate { get; set; }
}
