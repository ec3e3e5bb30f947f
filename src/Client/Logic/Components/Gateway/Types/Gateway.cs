using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

/// <summary>
/// One gateway of a site.
/// </summary>
public class Gateway
{
    public Gateway(string name, string host, string vpnProtocol, int weight)
    {
        Name = name;
        Host = host;
        VpnProtocol = vpnProtocol;
        Weight = weight;
    }

    [JsonPropertyName("name")]
    public string Name { get; }
    [JsonPropertyName("host")]
    public string Host { get; }
    [JsonPropertyName("vpnProtocol")]
    public string VpnProtocol { get; }
    [JsonPropertyName("weight")]
    public int Weight { get; }
}

/// <summary>
/// One connection broker of a site.
/// </summary>
public class ConnectionBroker
{
    public ConnectionBroker(string name, string host)
    {
        Name = name;
        Host = host;
    }

    [JsonPropertyName("name")]
    public string Name { get; }
    [JsonPropertyName("host")]
    public string Host { get; }
}

/// <summary>
/// A gateway the session lost, sent to the VPN driver so it reconnects that site.
/// </summary>
public class DisconnectedGateway
{
    public DisconnectedGateway(string siteId, string gateway)
    {
        SiteId = siteId;
        Gateway = gateway;
    }

    [JsonPropertyName("siteId")]
    public string SiteId { get; }

    [JsonPropertyName("gateway")]
    public string Gateway { get; }
}
