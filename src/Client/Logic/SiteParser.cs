/*
 * Converts an entitlement token into a client Site. Missing route lists become empty lists, and
 * allocated IPv4 and IPv6 addresses come from the token info. Gateways and connection brokers are
 * projected into client types, with the SPA settings passed through unchanged.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic;

public static class SiteParser
{
    public static Components.Sites.Types.Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
    {
        var siteName = entitlementToken.SiteInfo.Name;
        var routes = entitlementToken.SiteInfo.Routes ?? new List<string>();
        var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? new List<string>();
        var allocatedIpv4 = entitlementToken.TokenInfo.AllocatedIpv4;
        var allocatedIpv6 = entitlementToken.TokenInfo.AllocatedIpv6;
        // The VPN protocol is passed on as its enum member name, lowercased with the current
        // culture. Gateway name, host and weight are copied unchanged.
        var gateways = entitlementToken.SiteInfo.Gateways
            .Select(gatewayInfo => new Components.Gateway.Types.Gateway(gatewayInfo.Name, gatewayInfo.Host, gatewayInfo.VpnProtocol.ToString().ToLower(),
                                                        gatewayInfo.Weight)).ToList();
        var brokers = entitlementToken.SiteInfo.ConnectionBrokers
            .Select(broker => new ConnectionBroker(broker.Name, broker.Host)).ToList();
        return new Site(siteName, allocatedIpv4, allocatedIpv6, gateways, brokers,
                        entitlementToken.SiteInfo.EntitlementBasedRouting, routes, excludedRoutes, spaConfigWithMode);
    }
}
