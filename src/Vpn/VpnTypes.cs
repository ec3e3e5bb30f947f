using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Utility.Json;

namespace Shared.Vpn
{
    /// <summary>
    /// Why a VPN tunnel or the driver failed; None when it did not.
    /// </summary>
    public enum VpnErrorCode
    {
        None,
        BadClientCertificate,
        BadServerCertificate,
        BadCACertificate,
        ServerNameError,
        CrlMissing,
        CrlCertRevoked,
        GatewayUnreachable
    }

    public enum VpnSiteStatus
    {
        Down,
        Connecting,
        Up
    }

    /// <summary>
    /// State of the link between the client and the VPN driver service.
    /// </summary>
    public enum VpnDriverCommunicationStatus
    {
        Disconnected,
        Connected
    }

    public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string ip4, string ip6);

    public delegate void OnProxyControlChannelMessageReceivedDelegate(string site, JsonNode message);

    public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);

    /// <summary>
    /// One site of a deployment.
    /// </summary>
    public class VpnSite
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("ip4")]
        public string? Ip4 { get; set; }

        [JsonPropertyName("ip6")]
        public string? Ip6 { get; set; }

        [JsonPropertyName("entitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }

        [JsonPropertyName("routes")]
        public List<string> Routes { get; set; } = new();

        [JsonPropertyName("excludedRoutes")]
        public List<string> ExcludedRoutes { get; set; } = new();

        [JsonPropertyName("gateways")]
        public List<VpnGateway> Gateways { get; set; } = new();
    }

    /// <summary>
    /// One gateway of a deployed site; the tunnel goes to the one with the highest weight.
    /// </summary>
    public class VpnGateway
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("host")]
        public string? Host { get; set; }

        [JsonPropertyName("weight")]
        public int Weight { get; set; }
    }

    /// <summary>
    /// What a proxy device is asked to deploy. Two deployments are equal when their JSON is equal.
    /// </summary>
    public class VpnDeployment
    {
        [JsonPropertyName("sites")]
        public List<VpnSite> Sites { get; set; } = new();

        [JsonPropertyName("dnsServers")]
        public List<string>? DnsServers { get; set; }

        [JsonPropertyName("searchDomains")]
        public List<string>? SearchDomains { get; set; }

        [JsonPropertyName("proxyAutoConfigUrl")]
        public string? ProxyAutoConfigUrl { get; set; }

        [JsonPropertyName("proxyAutoConfigUrlPersist")]
        public bool ProxyAutoConfigUrlPersist { get; set; }

        public override bool Equals(object? obj)
        {
            return obj is VpnDeployment other && Serializer.ToJson(this) == Serializer.ToJson(other);
        }

        public override int GetHashCode()
        {
            return Serializer.ToJson(this).GetHashCode();
        }
    }
}
