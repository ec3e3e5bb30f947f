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
    /// The configuration used when a profile brings none of its own.
    /// </summary>
    public static SpaConfig BuiltIn()
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }
}

/// <summary>
/// SPA configuration of a site, as handed to the VPN site.
/// </summary>
public class SpaConfigWithMode : SpaConfig
{
}
