using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// What the UI shows of one session besides its connection status.
/// </summary>
public class SessionDetails
{
    public bool PortalBannerShown { get; set; }
}

/// <summary>
/// Per-session model for the UI's session details and web status: claims, entitlements, sites,
/// suspension and the portal banner flag.
/// </summary>
public class SessionDetailsHandler
{
    public SessionDetails SessionDetails { get; } = new();

    public event Action OnSessionDetailsUpdated;
    public event Action<List<string>, List<string>> OnSitesUnreachableUpdated;
    public event Action OnWebStatusUpdated;

    public void OnNewClaimsToken(ClaimsToken claimsToken)
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public void OnClaimsTokenExpired()
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public Task OnNewEntitlementTokensAsync(AuthorizationData authorizationData)
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public void Suspend(bool byPolicy)
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public void Resume()
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public void OnPortalBannerShown()
    {
        SessionDetails.PortalBannerShown = true;
        OnWebStatusUpdated?.Invoke();
    }

    public void UpdateSites(List<Shared.Client.Vpn.Site> sites)
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public object GetEntitlementsContracts()
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public void CleanUp()
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }
}
