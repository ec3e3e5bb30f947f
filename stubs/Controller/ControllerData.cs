// Stand-in controller (not the product's controller): the data it serves, read from a JSON file.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.Controller;

/// <summary>
/// Users, identity providers and sites of the stand-in controller. Property names are the
/// camelCase keys of the data file (see stubs/Controller/controller-data.json).
/// </summary>
public class ControllerData
{
    /// <summary>API versions the controller speaks; a request with another "Api-Version" gets 406.</summary>
    public List<int> ApiVersions { get; set; } = [1];

    public int TokenLifetimeSeconds { get; set; } = 3600;

    /// <summary>How long a first sign-in waits for its second factor (else 401 failureType Login).</summary>
    public int OnBoardingSeconds { get; set; } = 300;

    /// <summary>Whether a next CA exists (served at /api/ca-certificate/next, used by "rollover").</summary>
    public bool NextCa { get; set; }

    /// <summary>More distinct users than this get 402 on authorization; 0 = no limit.</summary>
    public int LicensedUsers { get; set; }

    /// <summary>
    /// Idle sign-out the controller asks of its clients: minutes (0 = none), and whether network
    /// idle counts too.
    /// </summary>
    public int InactivityTimeoutMinutes { get; set; }

    public bool NetworkInactivityTimeoutEnabled { get; set; }

    public List<IdentityProviderData> IdentityProviders { get; set; } = [];

    public List<UserData> Users { get; set; } = [];

    public List<SiteData> Sites { get; set; } = [];

    /// <summary>Sent with every authorization as "profileSettings" when set (an administrator's profiles).</summary>
    public JsonObject ProfileSettings { get; set; }

    /// <summary>On-demand checks sent with every authentication as "onDemandClaims" ({claimName, command, parameters}).</summary>
    public List<JsonObject> OnDemandClaims { get; set; } = [];

    /// <summary>Device scripts: their checksums go with every authentication, their files to /api/device-scripts.</summary>
    public List<DeviceScriptData> DeviceScripts { get; set; } = [];

    /// <summary>Sent with every authorization when set: the client downloads its update from there.</summary>
    public string ClientUpdateUrl { get; set; }

    public bool ForceClientUpdate { get; set; }

    /// <summary>Sent with every authorization as "messageOfTheDay" when set.</summary>
    public string MessageOfTheDay { get; set; }

    /// <summary>Sent with every authorization as "clientSettings" when set (the administrator's client settings, e.g. {"keepMeSignedIn": "Disabled"}).</summary>
    public JsonObject ClientSettings { get; set; }

    /// <summary>Sent with every authorization when set: the DNS suffix of the trusted network.</summary>
    public string TrustedNetworkCheckDnsSuffix { get; set; }

    /// <summary>Sent with every authorization as "helpUrl" when set.</summary>
    public string HelpUrl { get; set; }

    /// <summary>
    /// Sent with every authorization when set: the policy PAC file, {url, persist}; a url that is
    /// not absolute names a file beside the data file.
    /// </summary>
    public JsonObject ProxyAutoConfig { get; set; }

    public static ControllerData Load(string path)
    {
        var data = JsonSerializer.Deserialize<ControllerData>(File.ReadAllText(path), Json.Options);
        if (data.ProxyAutoConfig?["url"]?.GetValue<string>() is { } url && !Uri.IsWellFormedUriString(url, UriKind.Absolute))
        {
            data.ProxyAutoConfig["url"] = new Uri(Path.GetFullPath(url, Path.GetDirectoryName(Path.GetFullPath(path)))).AbsoluteUri;
        }
        return data;
    }
}

public class IdentityProviderData
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; }
    /// <summary>credentials, certificate, saml or oidc.</summary>
    public string Type { get; set; } = "credentials";
    public string RedirectUrl { get; set; }
    /// <summary>Certificate providers: rules that order the user's certificates ({subject, priority}).</summary>
    public List<JsonObject> CertificatePriorities { get; set; }
}

public class UserData
{
    public string Username { get; set; }
    public string Password { get; set; }
    /// <summary>The identity provider the user signs in with.</summary>
    public string Provider { get; set; }
    public List<string> Groups { get; set; } = [];
    /// <summary>Second factor on first sign-in from a device: otp, push, radius or fido2; null for none.</summary>
    public string SecondFactor { get; set; }
    /// <summary>TOTP secret (base32) for otp and radius; an otp user without one is given one on first sign-in.</summary>
    public string OtpSecret { get; set; }
    /// <summary>The registered security key (SPKI, base64), kept after its registration.</summary>
    public string Fido2PublicKey { get; set; }
    /// <summary>When the password expires: every authentication of the user then carries a "passwordWarning".</summary>
    public DateTime? PasswordExpires { get; set; }
}

public class SiteData
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; }
    public string Description { get; set; }
    public string SpaKey { get; set; }
    public string SpaKeyName { get; set; }
    /// <summary>Gateways with "host" as host:port.</summary>
    public List<JsonObject> Gateways { get; set; } = [];
    public List<string> Routes { get; set; } = [];
    public List<string> ExcludedRoutes { get; set; } = [];
    /// <summary>Only these groups are entitled to the site; empty = every user.</summary>
    public List<string> Groups { get; set; } = [];
    public List<JsonObject> Entitlements { get; set; } = [];
}

public class DeviceScriptData
{
    public string Name { get; set; }
    public string Filename { get; set; }
    public string Content { get; set; }
    /// <summary>Announced checksum; by default the SHA-256 of Content (another value makes the client refuse the script).</summary>
    public string ChecksumSha256 { get; set; }

    public string Checksum() => ChecksumSha256 ?? Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Content ?? "")));
}

public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
