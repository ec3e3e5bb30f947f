using System.Text.Json.Serialization;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// Site status as the VPN driver reports it, keyed by site id.
/// </summary>
public class Sites
{
    [JsonPropertyName("statuses")]
    public Dictionary<string, SiteStatus> Statuses { get; set; } = new();
}

public enum SiteState
{
    Disconnected,
    Connecting,
    Connected
}

/// <summary>
/// Status of one site. SiteState is read from the Status text.
/// </summary>
public class SiteStatus
{
    [JsonPropertyName("status")]
    public string Status { get; set; }

    [JsonPropertyName("gateway")]
    public string Gateway { get; set; }

    [JsonPropertyName("host")]
    public string Host { get; set; }

    [JsonPropertyName("ip")]
    public string Ip { get; set; }

    [JsonPropertyName("natMode")]
    public string NatMode { get; set; }

    [JsonPropertyName("vpnErrorCode")]
    public VpnErrorCode VpnErrorCode { get; set; }

    [JsonIgnore]
    public SiteState SiteState => Status switch
    {
        "connected" => SiteState.Connected,
        "connecting" => SiteState.Connecting,
        _ => SiteState.Disconnected
    };

    public override string ToString() => $"{Status} {Gateway} {Host} {Ip}";
}

public enum TrafficMode
{
    Tunnel,
    Proxy
}

/// <summary>
/// Runtime information on one site, as the UI site list shows it.
/// </summary>
public class SiteInfo
{
    public string SiteId { get; set; }
    public string GatewayName { get; set; }
}
