using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Types;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// Keeps the session's app shortcuts in line with its entitlements and the gateways' app updates.
/// </summary>
public class ClientAppLogic : IDisposable
{
    public void ParseEntitlementToken(IEnumerable<SiteEntitlements> siteEntitlements)
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public Task ProcessAsync()
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public void Dispose()
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }
}
