using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Holds the site config the session wants deployed and the site status the VPN driver reports.
/// While suspended the wanted config is empty.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider, IDisposable
{
    public bool Suspended { get; set; }

    public void UpdateSiteConfig()
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public bool GetSitesOnChange(out Sites sites)
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public void Dispose()
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }
}
