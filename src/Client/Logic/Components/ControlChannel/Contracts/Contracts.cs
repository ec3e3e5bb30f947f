using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// A request the client sends to a gateway; it carries the control channel API version.
    /// </summary>
    public interface IGatewayContract
    {
        int Version { get; set; }
    }

    /// <summary>
    /// Body of "login" and "update-tokens"; tokens left null are not sent.
    /// </summary>
    public class AuthTokenContract : IGatewayContract
    {
        [JsonPropertyName("claimsToken")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ClaimsToken { get; set; }

        [JsonPropertyName("untrustedClaimsToken")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? UntrustedClaimsToken { get; set; }

        [JsonPropertyName("entitlementToken")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? EntitlementToken { get; set; }

        [JsonPropertyName("version")]
        public int Version { get; set; }
    }

    /// <summary>
    /// Body of "unreachable-sites".
    /// </summary>
    public class UnreachableSitesContract : IGatewayContract
    {
        [JsonPropertyName("sites")]
        public IEnumerable<string> Sites { get; set; }

        [JsonPropertyName("version")]
        public int Version { get; set; }
    }

    /// <summary>
    /// Body of "gateway-config-relay"; each gateway entry is passed on as received.
    /// </summary>
    public class GatewayConfigRelayContract
    {
        [JsonPropertyName("gateways")]
        public List<JsonNode> Gateways { get; set; } = new();
    }

    /// <summary>
    /// Body of "remedy-actions-one-of": remedies of which the user needs to answer one.
    /// </summary>
    public class OneOfContract
    {
        [JsonPropertyName("groupId")]
        public string GroupId { get; set; }

        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; }

        [JsonPropertyName("actions")]
        public List<RemedyContract> Actions { get; set; } = new();
    }

    public class DisplayMessageContract
    {
        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("actionIdentifier")]
        public string ActionIdentifier { get; set; }
    }

    /// <summary>
    /// One remedy; Type is "display-message", "otp-authentication", "password-authentication" or
    /// "reason" inside a one-of.
    /// </summary>
    public class RemedyContract
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("actionIdentifier")]
        public string ActionIdentifier { get; set; }

        [JsonPropertyName("claimSuffix")]
        public string ClaimSuffix { get; set; }

        [JsonPropertyName("providerId")]
        public string ProviderId { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; }
    }

    public class TokenRenewalNotificationContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("timeLeft")]
        public int TimeLeft { get; set; }
    }

    public class TokenRevocationContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("reason")]
        public string Reason { get; set; }

        [JsonPropertyName("timeLeft")]
        public int TimeLeft { get; set; }
    }

    public class SessionRemovedContract
    {
        [JsonPropertyName("reason")]
        public string Reason { get; set; }
    }

    public class SendLogsContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("hostname")]
        public string Hostname { get; set; }
    }

    /// <summary>
    /// One app of an "app-update"; its fields are kept as received.
    /// </summary>
    public class AppContract
    {
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Properties { get; set; } = new();
    }

    /// <summary>
    /// The apps of an "app-update", keyed by app id.
    /// </summary>
    public class AppsContract
    {
        [JsonPropertyName("apps")]
        public Dictionary<string, AppContract> Apps { get; set; } = new();
    }
}
