using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Provider.Contracts;

/// <summary>
/// The configuration carried base64url-encoded in a profile link: the profile's name, the
/// fingerprint of the controller's CA and the identity provider to sign in with.
/// </summary>
public class UrlConfigContract
{
    [JsonPropertyName("profileName")]
    public string ProfileName { get; set; }

    [JsonPropertyName("caFingerprint")]
    public string CaFingerprint { get; set; }

    [JsonPropertyName("identityProviderName")]
    public string IdentityProviderName { get; set; }
}
