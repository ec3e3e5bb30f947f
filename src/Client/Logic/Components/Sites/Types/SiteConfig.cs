using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// One site to deploy, as built from an entitlement token.
/// </summary>
public class Site
{
    public Site(string name, string ip4, string ip6, List<Gateway.Types.Gateway> gateways, List<ConnectionBroker> brokers,
        bool entitlementBasedRouting, List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spa)
    {
        Name = name;
        Ip4 = ip4;
        Ip6 = ip6;
        Gateways = gateways;
        Brokers = brokers;
        EntitlementBasedRouting = entitlementBasedRouting;
        Routes = routes;
        ExcludedRoutes = excludedRoutes;
        Spa = spa;
    }

    public string Name { get; }
    public string Ip4 { get; }
    public string Ip6 { get; }
    public List<Gateway.Types.Gateway> Gateways { get; }
    public List<ConnectionBroker> Brokers { get; }
    public bool EntitlementBasedRouting { get; }
    public List<string> Routes { get; }
    public List<string> ExcludedRoutes { get; }
    public SpaConfigWithMode Spa { get; }
}

/// <summary>
/// The set of sites the session wants the VPN driver to deploy. Two configs are equal when they
/// hold the same site objects in the same order.
/// </summary>
public class SiteConfig
{
    public SiteConfig(List<Site> sites)
    {
        Sites = sites;
    }

    public List<Site> Sites { get; }

    public override bool Equals(object? obj)
    {
        return obj is SiteConfig other && Sites.SequenceEqual(other.Sites);
    }

    public override int GetHashCode()
    {
        return Sites.Count;
    }

    public static bool operator ==(SiteConfig? a, SiteConfig? b)
    {
        return a is null ? b is null : a.Equals(b);
    }

    public static bool operator !=(SiteConfig? a, SiteConfig? b)
    {
        return !(a == b);
    }

    public override string ToString() => $"{Sites.Count} sites: {string.Join(", ", Sites.Select(site => site.Name))}";
}
