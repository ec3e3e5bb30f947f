using System.Text.Json.Serialization;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts
{
    /// <summary>
    /// Body of the driver's "siteStatusChanged": every site's status and the tunnel addresses.
    /// </summary>
    public class SiteStatusChangedContract
    {
        [JsonPropertyName("sites")]
        public Sites.Types.Sites Sites { get; set; }

        [JsonPropertyName("ip4")]
        public string Ip4 { get; set; }

        [JsonPropertyName("ip6")]
        public string Ip6 { get; set; }
    }

    /// <summary>
    /// Body of the driver's "sendToError": the site whose control channel message could not be
    /// delivered.
    /// </summary>
    public class SendToErrorContract
    {
        [JsonPropertyName("site-id")]
        public string SiteId { get; set; }
    }

    /// <summary>
    /// Body of the driver's "networkIdleStatus": seconds since the last traffic to the sites.
    /// </summary>
    public class NetworkIdleStatusContract
    {
        [JsonPropertyName("secondsIdle")]
        public uint SecondsIdle { get; set; }
    }

    /// <summary>
    /// Body of the driver's "error".
    /// </summary>
    public class DriverErrorContract
    {
        [JsonPropertyName("code")]
        public VpnErrorCode Code { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// Body of "setLogLevel".
    /// </summary>
    public class LogLevelContract
    {
        [JsonPropertyName("level")]
        public string Level { get; set; }
    }
}
