using System.Text.Json.Serialization;

namespace Shared.Client.Spa;

/// <summary>
/// Single packet authorization settings: the key name and the key itself. Kept in the stored
/// profile JSON and handed to the TLS socket.
/// </summary>
public class SpaConfig
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("key")]
    public string Key { get; set; }

    /// <summary>
    /// The configuration used when a profile brings none of its own: no key, so no knock is sent.
    /// </summary>
    public static SpaConfig BuiltIn()
    {
        return new SpaConfig { Name = "built-in" };
    }
}

/// <summary>
/// SPA configuration of a site, as handed to the VPN site.
/// </summary>
public class SpaConfigWithMode : SpaConfig
{
}
