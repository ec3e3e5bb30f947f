using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// Per-site runtime of a signed-in session: one control channel per connected site, the tokens
/// sent over it and the sites' reachability.
/// </summary>
public class SitesLogic : IAsyncDisposable
{
    public LogicStatus Status => throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");

    public event Func<Task<bool>> OnAllSitesUnavailableAsync;

    public Task SynchronizeSitesAsync(Types.Sites sites, bool changed, Time currentTime)
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public void ResetAllSitesDownTimeStamp()
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public SessionLogic.ConnectedSitesStatus GetConnectedSites()
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public List<Shared.Client.Vpn.Site> GetSites()
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public ValueTask DisposeAsync()
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }
}
