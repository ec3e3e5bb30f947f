// Stand-in controller (not the product's controller): HTTPS on 127.0.0.1 answering the paths
// that the client's ControllerCoreApi calls.
using System.IO.Compression;
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

namespace Stubs.Controller;

/// <summary>
/// The controller's REST API over HTTPS (TLS certificate from the Authority). Paths:
/// GET /api/version, /api/ca-certificate, /api/ca-certificate/next, /api/identity-providers;
/// POST /api/authentication, /api/authentication/refresh, /api/authorization, /api/vpn-certificate,
/// /api/device-scripts, /api/logs, /api/logout; and the sign-in answers of SignIn.cs:
/// /api/otp/initialize, /api/authentication/otp/initialize, /api/authentication/otp,
/// /api/claims-token/otp, /api/claims-token/password, with the SAML and OIDC pages on SignInPort.
/// </summary>
public sealed partial class ControllerServer : IAsyncDisposable
{
    private readonly ControllerData _data;
    private readonly Authority _authority;
    private readonly HashSet<string> _licensedUsers = [];
    private readonly WebApplication _app;
    private readonly List<JsonObject> _deviceClaims = [];
    private readonly List<byte[]> _logPackages = [];

    private ControllerServer(ControllerData data, int port)
    {
        _data = data;
        _authority = new Authority(data.NextCa);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen =>
        {
            listen.Protocols = HttpProtocols.Http1;
            listen.UseHttps(https => https.ServerCertificateSelector = (_, _) => _authority.ServerCertificate);
        }));
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0));
        // Connections kept alive (a browser's, a token endpoint client's) do not hold up a stop.
        builder.WebHost.UseShutdownTimeout(TimeSpan.FromSeconds(1));
        _app = builder.Build();
        _app.Use(CheckApiVersionAsync);
        Map();
    }

    public int Port { get; private set; }

    /// <summary>
    /// The device claims of every authorization, in the order they came.
    /// </summary>
    public List<JsonObject> DeviceClaims
    {
        get { lock (_deviceClaims) return _deviceClaims.ToList(); }
    }

    /// <summary>
    /// The log packages (zip files) uploaded so far, in the order they came.
    /// </summary>
    public List<byte[]> LogPackages
    {
        get { lock (_logPackages) return _logPackages.ToList(); }
    }

    public string CaFingerprint => Authority.Fingerprint(_authority.Ca);

    public string CaCertificate => Authority.Base64(_authority.Ca);

    public string NextCaCertificate => _authority.NextCa == null ? null : Authority.Base64(_authority.NextCa);

    public static async Task<ControllerServer> StartAsync(ControllerData data, int port = 0)
    {
        var server = new ControllerServer(data, port);
        await server._app.StartAsync();
        server.Port = new Uri(server._app.Urls.First(url => url.StartsWith("https:"))).Port;
        server.SignInPort = new Uri(server._app.Urls.First(url => url.StartsWith("http:"))).Port;
        return server;
    }

    /// <summary>
    /// The profile link for an identity provider of the data file.
    /// </summary>
    public string Link(string identityProviderName, string profileName = "Stand-in controller") =>
        Authority.Link(Port, CaFingerprint, identityProviderName, profileName);

    /// <summary>
    /// Switches to the next CA: the TLS certificate is issued by it from now on.
    /// </summary>
    public bool RollOver() => _authority.RollOver();

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private async Task CheckApiVersionAsync(HttpContext context, RequestDelegate next)
    {
        var header = context.Request.Headers["Api-Version"].ToString();
        if (header.Length > 0 && !(int.TryParse(header, out var version) && _data.ApiVersions.Contains(version)))
        {
            await Error(context, 406, $"API version {header} is not supported.");
            return;
        }

        await next(context);
    }

    private void Map()
    {
        _app.MapGet("/api/version", () => Results.Json(new { apiVersion = _data.ApiVersions.Max() }));
        _app.MapGet("/api/ca-certificate", () => Results.Json(new { certificate = CaCertificate }));
        _app.MapGet("/api/ca-certificate/next", (HttpContext context) => WithClaims(context, _ =>
            NextCaCertificate == null
                ? Error(context, 404, "There is no next CA certificate.")
                : Results.Json(new { certificate = NextCaCertificate }).ExecuteAsync(context)));
        _app.MapGet("/api/identity-providers", () => Results.Json(_data.IdentityProviders.Select(ListProvider)));
        _app.MapPost("/api/authentication", AuthenticateAsync);
        _app.MapPost("/api/authentication/refresh", (HttpContext context) => WithClaims(context, claims =>
            Results.Json(new { claimsToken = MintClaimsToken(claims["username"]!.GetValue<string>(), claims["provider"]?.GetValue<string>()) })
                .ExecuteAsync(context)));
        _app.MapPost("/api/authorization", (HttpContext context) => WithClaims(context, claims => AuthorizeAsync(context, claims)));
        _app.MapPost("/api/vpn-certificate", (HttpContext context) => WithClaims(context, async claims =>
        {
            var body = await ReadAsync(context);
            var certificate = _authority.SignClientCertificate(claims["distinguishedName"]!.GetValue<string>(),
                body?["publicKey"]?.GetValue<string>());
            await Results.Json(new { certificate }).ExecuteAsync(context);
        }));
        _app.MapPost("/api/device-scripts", (HttpContext context) => WithClaims(context, async _ =>
        {
            var names = (await ReadAsync(context))?["names"]?.AsArray().Select(n => n?.GetValue<string>()).ToList() ?? [];
            await Results.Json(_data.DeviceScripts.Where(s => names.Contains(s.Name))
                .Select(s => new { name = s.Name, filename = s.Filename, file = System.Text.Encoding.UTF8.GetBytes(s.Content ?? "") })).ExecuteAsync(context);
        }));
        _app.MapPost("/api/logs", (HttpContext context) => WithClaims(context, async _ =>
        {
            using var sink = new MemoryStream();
            await (await context.Request.ReadFormAsync()).Files["file"].CopyToAsync(sink);
            sink.Position = 0;
            using var zip = new ZipArchive(sink);
            Console.WriteLine($"Log package from '{context.Request.Query["hostname"]}': {sink.Length} bytes: {string.Join(", ", zip.Entries.Select(e => e.FullName))}.");
            lock (_logPackages) _logPackages.Add(sink.ToArray());
        }));
        _app.MapPost("/api/logout", (HttpContext context) => WithClaims(context, _ => Task.CompletedTask));
        MapSignIn();
    }

    /// <summary>
    /// One entitlement token per site the user's groups are entitled to; 402 when the licensed
    /// number of users is used up.
    /// </summary>
    private async Task AuthorizeAsync(HttpContext context, JsonObject claims)
    {
        var username = claims["username"]!.GetValue<string>();
        // The device claims token is unsigned: "header.payload." with a base64url JSON payload.
        var deviceClaims = (await ReadAsync(context))?["deviceClaimsToken"]?.GetValue<string>()?.Split('.') is { Length: 3 } parts
            ? JsonNode.Parse(Convert.FromBase64String(parts[1].Replace('-', '+').Replace('_', '/').PadRight((parts[1].Length + 3) / 4 * 4, '=')))?.AsObject()
            : null;
        if (deviceClaims != null)
        {
            lock (_deviceClaims) _deviceClaims.Add(deviceClaims);
            Console.WriteLine($"Device claims from '{username}': {deviceClaims.ToJsonString()}");
        }

        bool licensed;
        lock (_licensedUsers)
        {
            licensed = _data.LicensedUsers == 0 || _licensedUsers.Contains(username) || _licensedUsers.Count < _data.LicensedUsers;
            if (licensed)
            {
                _licensedUsers.Add(username);
            }
        }

        if (!licensed)
        {
            await Error(context, 402, "The licensed number of users is reached.");
            return;
        }

        var groups = _data.Users.FirstOrDefault(u => u.Username == username)?.Groups ?? [];
        var address = 10 + _licensedUsers.Count;
        var tokens = _data.Sites.Where(site => site.Groups.Count == 0 || site.Groups.Intersect(groups).Any())
            .Select(site => _authority.Mint(new JsonObject
            {
                ["allocatedIpv4"] = $"100.64.0.{address}",
                ["site"] = new JsonObject
                {
                    ["id"] = site.Id, ["name"] = site.Name, ["description"] = site.Description,
                    ["spaKey"] = site.SpaKey, ["spaKeyName"] = site.SpaKeyName,
                    ["routes"] = new JsonArray(site.Routes.Select(r => (JsonNode)r).ToArray()),
                    ["excludedRoutes"] = new JsonArray(site.ExcludedRoutes.Select(r => (JsonNode)r).ToArray()),
                    ["gateways"] = new JsonArray(site.Gateways.Select(g => g.DeepClone()).ToArray()),
                    ["connectionBrokers"] = new JsonArray()
                },
                ["entitlements"] = new JsonArray(site.Entitlements.Select(e => e.DeepClone()).ToArray())
            }, _data.TokenLifetimeSeconds))
            .ToList();
        await Results.Json(new
        {
            entitlementTokens = tokens, profileSettings = _data.ProfileSettings,
            clientUpdateUrl = _data.ClientUpdateUrl, forceClientUpdate = _data.ForceClientUpdate,
            messageOfTheDay = _data.MessageOfTheDay,
            proxyAutoConfig = _data.ProxyAutoConfig,
            clientSettings = _data.ClientSettings, trustedNetworkCheckDnsSuffix = _data.TrustedNetworkCheckDnsSuffix,
            helpUrl = _data.HelpUrl
        }).ExecuteAsync(context);
    }

    private string MintClaimsToken(string username, string provider) => _authority.Mint(new JsonObject
    {
        ["username"] = username,
        ["distinguishedName"] = $"CN={username},O=Stand-in Controller",
        ["provider"] = provider
    }, _data.TokenLifetimeSeconds);

    /// <summary>
    /// Runs the handler with the payload of the request's bearer claims token; 401 without one.
    /// </summary>
    private Task WithClaims(HttpContext context, Func<JsonObject, Task> handle)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var claims = header.StartsWith("Bearer ", StringComparison.Ordinal) ? _authority.Verify(header[7..]) : null;
        return claims == null ? Error(context, 401, "A valid claims token is required.", "Token") : handle(claims);
    }

    private static async Task<JsonObject> ReadAsync(HttpContext context)
    {
        using var reader = new StreamReader(context.Request.Body);
        var text = await reader.ReadToEndAsync();
        return string.IsNullOrEmpty(text) ? null : JsonNode.Parse(text) as JsonObject;
    }

    private static Task Error(HttpContext context, int status, string message, string failureType = null)
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(new { message, failureType });
    }
}
