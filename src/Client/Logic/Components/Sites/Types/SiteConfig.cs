using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Spa;
using Shared.Utility.Json;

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

    [JsonPropertyName("name")]
    public string Name { get; }
    [JsonPropertyName("ip4")]
    public string Ip4 { get; }
    [JsonPropertyName("ip6")]
    public string Ip6 { get; }
    [JsonPropertyName("gateways")]
    public List<Gateway.Types.Gateway> Gateways { get; }
    [JsonPropertyName("brokers")]
    public List<ConnectionBroker> Brokers { get; }
    [JsonPropertyName("entitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; }
    [JsonPropertyName("routes")]
    public List<string> Routes { get; }
    [JsonPropertyName("excludedRoutes")]
    public List<string> ExcludedRoutes { get; }
    [JsonPropertyName("spa")]
    public SpaConfigWithMode Spa { get; }
}

/// <summary>
/// The set of sites the session wants the VPN driver to deploy, with the certificates and the
/// proxy auto-config that go with them. It is also the body of the driver's "deploy". Two configs
/// are equal when their JSON is equal, so a config rebuilt from the same tokens is not deployed
/// again.
/// </summary>
public class SiteConfig
{
    public SiteConfig(List<Site> sites)
    {
        Sites = sites;
    }

    [JsonPropertyName("sites")]
    public List<Site> Sites { get; }

    [JsonPropertyName("vpnCertificate")]
    public string? VpnCertificate { get; init; }

    [JsonPropertyName("caCertificate")]
    public string? CaCertificate { get; init; }

    [JsonPropertyName("proxyAutoConfigUrl")]
    public string? ProxyAutoConfigUrl { get; init; }

    [JsonPropertyName("proxyAutoConfigUrlPersist")]
    public bool ProxyAutoConfigUrlPersist { get; init; }

    public override bool Equals(object? obj)
    {
        return obj is SiteConfig other && Serializer.ToJson(this) == Serializer.ToJson(other);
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
