/*
 * Holds the UI's view of one session in a single SessionDetails object and republishes it through
 * events whenever a token, suspension, banner or site change arrives. Suspension, site and
 * clean-up changes go through Updated and raise both OnSessionDetailsUpdated and
 * OnWebStatusUpdated. Token changes raise only the first event, and the portal banner raises only
 * the second. CleanUp swaps in a new SessionDetails instance, so code still holding the old
 * instance keeps its stale values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// What the UI shows of one session besides its connection status.
/// </summary>
public class SessionDetails
{
    /// <summary>
    /// The JsonPropertyName attributes fix the camelCase keys used when System.Text.Json serializes
    /// these details, whatever the C# property names are.
    /// </summary>
    [JsonPropertyName("portalBannerShown")]
    public bool PortalBannerShown { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; }

    [JsonPropertyName("claimsTokenExpired")]
    public bool ClaimsTokenExpired { get; set; }

    [JsonPropertyName("suspended")]
    public bool Suspended { get; set; }

    [JsonPropertyName("suspendedByPolicy")]
    public bool SuspendedByPolicy { get; set; }

    [JsonPropertyName("entitlementTokens")]
    public int EntitlementTokens { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, so the first UpdateSites compares a report against
    /// an empty list.
    /// </summary>
    [JsonPropertyName("sites")]
    public List<Shared.Client.Vpn.Site> Sites { get; set; } = new();
}

/// <summary>
/// Per-session model for the UI's session details and web status: claims, entitlements, sites,
/// suspension and the portal banner flag.
/// </summary>
public class SessionDetailsHandler
{
    /// <summary>
    /// Kept only for GetEntitlementsContracts. It is null until the first entitlement tokens arrive
    /// and again after CleanUp, and while null that method returns null.
    /// </summary>
    private AuthorizationData _authorizationData;

    public SessionDetails SessionDetails { get; private set; } = new();

    public event Action OnSessionDetailsUpdated;
    public event Action<List<string>, List<string>> OnSitesUnreachableUpdated;
    public event Action OnWebStatusUpdated;

    public void OnNewClaimsToken(ClaimsToken claimsToken)
    {
        // A token without Info leaves the username null. A new claims token also clears the
        // expired flag that OnClaimsTokenExpired sets.
        SessionDetails.Username = claimsToken.Info?.Username;
        SessionDetails.ClaimsTokenExpired = false;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void OnClaimsTokenExpired()
    {
        SessionDetails.ClaimsTokenExpired = true;
        OnSessionDetailsUpdated?.Invoke();
    }

    public Task OnNewEntitlementTokensAsync(AuthorizationData authorizationData)
    {
        _authorizationData = authorizationData;
        // Only the number of tokens reaches the UI; the full data is kept for the support package.
        SessionDetails.EntitlementTokens = authorizationData.Tokens.Count;
        OnSessionDetailsUpdated?.Invoke();
        return Task.CompletedTask;
    }

    public void Suspend(bool byPolicy)
    {
        SessionDetails.Suspended = true;
        SessionDetails.SuspendedByPolicy = byPolicy;
        Updated();
    }

    public void Resume()
    {
        SessionDetails.Suspended = false;
        SessionDetails.SuspendedByPolicy = false;
        Updated();
    }

    public void OnPortalBannerShown()
    {
        SessionDetails.PortalBannerShown = true;
        OnWebStatusUpdated?.Invoke();
    }

    /// <summary>
    /// Called every tick; only a changed list is published. When the sites' reachability
    /// changed, the sites that still work are named as fallbacks for those that are unreachable.
    /// </summary>
    public void UpdateSites(List<Shared.Client.Vpn.Site> sites)
    {
        // A null list is ignored rather than clearing the sites. When AreSitesEqual finds no
        // change, the tick raises no events.
        if (sites == null || Shared.Client.Vpn.Site.AreSitesEqual(SessionDetails.Sites, sites))
        {
            return;
        }

        // Compared before the assignment, because afterwards the previous list is gone.
        var reachabilityChanged = Shared.Client.Vpn.Site.HasReachabilityChanged(SessionDetails.Sites, sites);
        SessionDetails.Sites = sites;
        Updated();

        // Example: A connected and reachable, B unreachable, C not connected gives fallbacks [A]
        // and unreachable [B]. The event fires only if reachability changed and at least one
        // fallback exists.
        var fallbackSites = sites.Where(site => site.Connected && !site.Unreachable).Select(site => site.Name).ToList();
        if (reachabilityChanged && fallbackSites.Count > 0)
        {
            var unreachableSites = sites.Where(site => site.Unreachable).Select(site => site.Name).ToList();
            OnSitesUnreachableUpdated?.Invoke(fallbackSites, unreachableSites);
        }
    }

    /// <summary>
    /// The entitlements per site, for the support package.
    /// </summary>
    public object GetEntitlementsContracts()
    {
        // Returns null, not an empty list, before any entitlement tokens arrive. Each field may be
        // null when the token lacks that part.
        return _authorizationData?.Tokens.Select(token => new
        {
            site = token.SiteInfo?.Name,
            description = token.SiteInfo?.Description,
            tokenId = token.TokenInfo?.TokenId,
            entitlements = token.SiteEntitlements?.Entitlements
        }).ToList();
    }

    public void CleanUp()
    {
        _authorizationData = null;
        // A new instance rather than cleared fields, so every flag and the sites list return to
        // their defaults together.
        SessionDetails = new SessionDetails();
        Updated();
    }

    private void Updated()
    {
        OnSessionDetailsUpdated?.Invoke();
        OnWebStatusUpdated?.Invoke();
    }
}
