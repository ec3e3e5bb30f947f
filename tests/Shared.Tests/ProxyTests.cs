/*
 * Tests proxy (Lite) mode: ProxyVpnDriver over a ProxyVpnDevice, whose engine state
 * SdpProxyWrapper.ProxyState exposes gateways by id, routes and the PAC script. A DriverService
 * serves the gateways on the relay port. ProxyTests drives the driver directly with SiteConfig
 * deployments and checks site statuses, engine routes, OS proxy settings and control channel
 * messages, including certificates that are not yet valid or already expired and a restart.
 * ProxySessionTests builds a signed-in session through ConnectedLogicFactory and ticks its parts
 * by hand. Both classes are in the "proxy device" collection, so xUnit does not run them in
 * parallel; each sets the static GatewayRelayPort and reads the static Proxies list.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Host;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Proxy;
using Shared.Vpn;
using DriverService = VpnDriverService.DriverService;
using Gateway = Shared.Client.Logic.Components.Gateway.Types.Gateway;
using Site = Shared.Client.Logic.Components.Sites.Types.Site;

namespace Shared.Tests;

/// <summary>
/// Proxy (Lite) mode: the session's driver (ProxyVpnDriver) over ProxyVpnDevice and the stand-in
/// engine, with the gateways of the VPN driver stand-in behind the tunnels.
/// </summary>
[Collection("proxy device")]
public sealed class ProxyTests : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Started on port 0, so it takes a free port; the constructor publishes that port as the relay
    /// port.
    /// </summary>
    private readonly DriverService _gateways = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("proxy-test-").FullName;
    /// <summary>
    /// OS settings held in memory, starting with an upstream PAC URL; _original keeps that object
    /// so restoration can be checked by reference.
    /// </summary>
    private readonly OsSettings _os = new();
    private readonly OsProxyConfig _original;
    private readonly ProxyVpnDevice _device;
    /// <summary>
    /// Read from the end of SdpProxyWrapper.Proxies right after the device is built.
    /// </summary>
    private readonly SdpProxyWrapper.ProxyState _engine;
    private readonly ProxyVpnDriver _driver;
    /// <summary>
    /// Signs the client certificates the tests make and is given to each SiteConfig as its CA.
    /// </summary>
    private readonly X509Certificate2 _ca = TestTlsServer.CreateCa("proxy test CA");
    /// <summary>
    /// Guards _sites and _received, which the driver's event handlers write and the tests read.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<(string Site, JsonNode Message)> _received = new();
    private Sites _sites = new();

    /// <summary>
    /// The OS proxy settings, as the device reads and writes them.
    /// </summary>
    private sealed class OsSettings : IProxyAutoConfig
    {
        public OsProxyConfig Current = new() { AutoConfigUrl = "http://upstream.test/proxy.pac", HttpProxy = new HttpProxyConfig() };
        public OsProxyConfig GetOsProxyConfig() => Current;
        public void SetOsProxyConfig(OsProxyConfig config) => Current = config;
    }

    public ProxyTests()
    {
        // The relay port must be set before the device and driver are created and connected.
        SdpProxyWrapper.GatewayRelayPort = _gateways.Start(0);
        _original = _os.Current;
        _device = new ProxyVpnDevice(_os);
        _engine = SdpProxyWrapper.Proxies.Last();
        _driver = new ProxyVpnDriver(_device);
        _driver.OnSiteStatusChanged += (sites, _, _) => { lock (_lock) _sites = sites; };
        // Each message is parsed into a JsonNode when received, so assertions can read its fields
        // later.
        _driver.OnControlChannelMessageReceived += (site, message) => { lock (_lock) _received.Add((site, JsonNode.Parse(message.ToString()!)!)); };
        _driver.Connect();
    }

    public void Dispose()
    {
        // UnDeploy comes before Dispose, so the OS proxy settings are handed back before the
        // driver goes away.
        _driver.UnDeploy();
        _driver.Dispose();
        _gateways.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// P-256 key, issued by _ca for two hours from notBefore with a random 8-byte serial, exported
    /// as base64 PKCS#12 with the key. Tests move notBefore to control validity, e.g. three hours
    /// ago gives a certificate that expired an hour ago.
    /// </summary>
    internal string ClientCertificate(DateTimeOffset notBefore)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=user@proxy.test", key, HashAlgorithmName.SHA256);
        using var issued = request.Create(_ca, notBefore, notBefore.AddHours(2), RandomNumberGenerator.GetBytes(8));
        using var withKey = issued.CopyWithPrivateKey(key);
        return Convert.ToBase64String(withKey.Export(X509ContentType.Pkcs12));
    }

    private static Site NewSite(string name, string ip4, params string[] routes) =>
        new(name, ip4, null, new List<Gateway> { new($"{name}-gw", $"{name}.gw.test", "tls", 1) }, new List<ConnectionBroker>(),
            false, routes.ToList(), new List<string> { "10.9.9.9/32" }, null);

    /// <summary>
    /// Valid from an hour ago for two hours, so the certificate is valid throughout a test.
    /// </summary>
    private SiteConfig Config(params Site[] sites) => Config(ClientCertificate(DateTimeOffset.UtcNow.AddHours(-1)), sites);

    private SiteConfig Config(string clientCertificate, params Site[] sites)
    {
        // Writes a PAC script that returns DIRECT for every URL and passes it as a file URI.
        var pac = Path.Combine(_folder, "policy.pac");
        File.WriteAllText(pac, "function FindProxyForURL(url, host) { return \"DIRECT\"; }");
        return new SiteConfig(sites.ToList())
        {
            VpnCertificate = clientCertificate, CaCertificate = _ca.ExportCertificatePem(), ProxyAutoConfigUrl = new Uri(pac).AbsoluteUri
        };
    }

    private SdpProxyWrapper.ProxyState Engine => _engine;

    /// <summary>
    /// Polls every 50 ms; throws TimeoutException after wait, 15 s by default.
    /// </summary>
    private static async Task Until(Func<bool> done, TimeSpan? wait = null)
    {
        var until = DateTime.UtcNow + (wait ?? Wait);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException();
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Every site connected, and the deployment finished (with the sites' routes in the engine).
    /// </summary>
    private Task Connected(params string[] sites) => Until(() =>
    {
        // A site counts only once its status is Connected and the device has finished redeploying,
        // so the engine already holds its routes.
        lock (_lock) return !_device.IsRedeploying && sites.All(s => _sites.Statuses.TryGetValue(s, out var status) && status.SiteState == SiteState.Connected);
    });

    private List<(string Address, string Prefix, long SiteId, bool Excluded)> Routes()
    {
        // Copied under a lock on the engine, the same object the tests lock to read Gateways.
        lock (Engine) return Engine.Routes.ToList();
    }

    private void Send(string site, string json) =>
        _driver.SendControlChannelMessage(new VpnDriverControlChannelMessageContract { Id = "1", SiteId = site, Message = JsonDocument.Parse(json) });

    [Fact]
    public async Task Connect_deploys_each_site_with_its_routes_and_the_policy_pac_script()
    {
        _driver.SynchronizeSiteConfig(Config(NewSite("alpha", "100.64.0.2", "10.1.0.0/16"), NewSite("beta", "100.64.0.3", "10.2.0.0/16", "10.3.0.0/16")));

        await Connected("alpha", "beta");
        await Until(() => Routes().Count == 5);
        // Gateways maps engine ids to site names.
        lock (Engine) Assert.Equal(new[] { "alpha", "beta" }, Engine.Gateways.Values.Order());
        var routes = Routes();
        Assert.Contains("FindProxyForURL", Engine.CurrentPacScript);
        Assert.Contains(routes, r => r.Address == "10.3.0.0" && r.Prefix == "16" && Engine.Gateways[r.SiteId] == "beta" && !r.Excluded);
        Assert.Contains(routes, r => r.Address == "10.9.9.9" && Engine.Gateways[r.SiteId] == "alpha" && r.Excluded);
        // While deployed, the OS proxy points at the engine's PAC URL.
        Assert.Equal(Engine.PacUrl, _os.Current.AutoConfigUrl);
        Assert.Equal("alpha-gw", _sites.Statuses["alpha"].Gateway);
    }

    [Fact]
    public async Task Control_channel_messages_go_to_the_gateway_and_back()
    {
        _driver.SynchronizeSiteConfig(Config(NewSite("alpha", "100.64.0.2", "10.1.0.0/16")));
        await Connected("alpha");

        // A login request with id 7; the gateway's answer comes back through
        // OnControlChannelMessageReceived tagged with the site, carrying the same id and result
        // true.
        Send("alpha", """{"jsonrpc":"2.0","id":7,"method":"login","params":{"claimsToken":"c","entitlementToken":"e","untrustedClaimsToken":"d","version":1}}""");
        await Until(() => { lock (_lock) return _received.Count > 0; });
        Assert.Equal("alpha", _received[0].Site);
        Assert.Equal(7, (int)_received[0].Message["id"]!);
        Assert.True((bool)_received[0].Message["result"]!);

        // A push from the gateway side reaches the client as an incoming request with its method
        // name.
        Assert.Equal(1, _gateways.Push("alpha", "display-message", new JsonObject { ["message"] = "hello" }));
        await Until(() => { lock (_lock) return _received.Count > 1; });
        Assert.Equal("display-message", (string)_received[1].Message["method"]!);
    }

    [Fact]
    public async Task Sign_out_removes_the_sites_from_the_engine_and_restores_the_os_proxy_settings()
    {
        _driver.SynchronizeSiteConfig(Config(NewSite("alpha", "100.64.0.2", "10.1.0.0/16")));
        await Connected("alpha");
        Assert.Equal(Engine.PacUrl, _os.Current.AutoConfigUrl);

        // An empty deployment acts as sign-out. Gateways and routes are gone by the time the call
        // returns, so they are checked without waiting, and the original OS settings object is put
        // back.
        _driver.SynchronizeSiteConfig(Config());

        lock (Engine)
        {
            Assert.Empty(Engine.Gateways);
            Assert.Empty(Engine.Routes);
        }
        Assert.Same(_original, _os.Current);
        // After sign-out, the site is either reported as Disconnected or no longer listed.
        Assert.Equal(SiteState.Disconnected, _sites.Statuses.GetValueOrDefault("alpha")?.SiteState ?? SiteState.Disconnected);
        // Gateway sessions close asynchronously, so their count is polled.
        await Until(() => _gateways.Sessions.Count == 0);
    }

    [Fact]
    public async Task A_sign_out_before_any_site_connected_lets_the_next_deployment_connect()
    {
        // The client certificate is valid only in an hour: the site never connects.
        _driver.SynchronizeSiteConfig(Config(ClientCertificate(DateTimeOffset.UtcNow.AddHours(1)), NewSite("alpha", "100.64.0.2", "10.1.0.0/16")));
        // Connecting shows the deployment started even though the TLS handshake cannot yet
        // succeed.
        await Until(() => { lock (_lock) return _sites.Statuses.TryGetValue("alpha", out var s) && s.SiteState == SiteState.Connecting; });

        // Withdrawing a deployment whose site is still connecting must not block the next one.
        _driver.UnDeploy();
        _driver.SynchronizeSiteConfig(Config(NewSite("beta", "100.64.0.3", "10.2.0.0/16")));
        await Connected("beta");
    }

    [Fact]
    public async Task A_deployment_whose_sites_all_give_up_lets_the_next_deployment_connect()
    {
        // The client certificate expired an hour ago: the site gives up after its retries (25 s).
        _driver.SynchronizeSiteConfig(Config(ClientCertificate(DateTimeOffset.UtcNow.AddHours(-3)), NewSite("alpha", "100.64.0.2", "10.1.0.0/16")));
        // The wait allows for the retries before the site gives up with BadClientCertificate.
        await Until(() => { lock (_lock) return _sites.Statuses.TryGetValue("alpha", out var s) && s.VpnErrorCode == VpnErrorCode.BadClientCertificate; }, TimeSpan.FromSeconds(45));

        // No UnDeploy here: a new deployment replaces the one that gave up.
        _driver.SynchronizeSiteConfig(Config(NewSite("beta", "100.64.0.3", "10.2.0.0/16")));
        await Connected("beta");
    }

    [Fact]
    public async Task A_new_deployment_closes_the_tunnels_of_the_previous_one()
    {
        _driver.SynchronizeSiteConfig(Config(NewSite("alpha", "100.64.0.2", "10.1.0.0/16")));
        await Connected("alpha");
        _driver.SynchronizeSiteConfig(Config(NewSite("beta", "100.64.0.3", "10.2.0.0/16")));
        await Connected("beta");
        // Only beta's tunnel remains at the gateways.
        await Until(() => _gateways.Sessions.Count == 1);
    }

    [Fact]
    public async Task A_restart_stops_the_retries_of_the_connections_before_it()
    {
        _driver.SynchronizeSiteConfig(Config(NewSite("alpha", "100.64.0.2", "10.1.0.0/16"), NewSite("beta", "100.64.0.3", "10.2.0.0/16")));
        await Connected("alpha", "beta");

        // The gateways cannot be reached for a while: alpha, dropped, retries its connection.
        var port = SdpProxyWrapper.GatewayRelayPort;
        // Sets the relay port to 1 so reconnection attempts fail.
        SdpProxyWrapper.GatewayRelayPort = 1;
        _gateways.SetSiteUp("alpha", false);
        await Until(() => { lock (Engine) return Engine.Gateways.Count == 1; });
        // Reports beta's gateway as lost, so the engine empties.
        _driver.GatewayDisconnected(new List<DisconnectedGateway> { new("beta", "beta-gw") });
        await Until(() => { lock (Engine) return Engine.Gateways.Count == 0; });

        SdpProxyWrapper.GatewayRelayPort = port;
        await Connected("alpha", "beta");
        // The extra 2.5 s lets any retry left from before the restart show up; there must still be
        // exactly two gateways and two sessions.
        await Task.Delay(2500);
        lock (Engine) Assert.Equal(new[] { "alpha", "beta" }, Engine.Gateways.Values.Order());
        Assert.Equal(2, _gateways.Sessions.Count);
    }

    [Fact]
    public async Task A_site_whose_tls_fails_is_retried_until_it_connects()
    {
        // The client certificate is valid only from a few seconds on, as with a clock behind.
        _driver.SynchronizeSiteConfig(Config(ClientCertificate(DateTimeOffset.UtcNow.AddSeconds(3)), NewSite("alpha", "100.64.0.2", "10.1.0.0/16")));

        // While the certificate is not yet valid, the site stays Connecting with nothing in the
        // engine, then connects once its validity starts.
        await Until(() => { lock (_lock) return _sites.Statuses.TryGetValue("alpha", out var s) && s.SiteState == SiteState.Connecting; });
        lock (Engine) Assert.Empty(Engine.Gateways);
        await Connected("alpha");
        Assert.Single(Routes(), r => !r.Excluded);
    }

    [Fact]
    public async Task Routes_come_and_go_with_their_site()
    {
        _driver.SynchronizeSiteConfig(Config(NewSite("alpha", "100.64.0.2", "10.1.0.0/16"), NewSite("beta", "100.64.0.3", "10.2.0.0/16")));
        await Connected("alpha", "beta");
        // The engine id of a site changes when it reconnects, so it is looked up again each time.
        long Gateway(string site) { lock (Engine) return Engine.Gateways.Single(g => g.Value == site).Key; }
        var alpha = Gateway("alpha");

        // The gateway drops the site: it is taken out of the engine with its routes and comes back.
        _gateways.SetSiteUp("alpha", false);
        // Alpha is back under a new id: two gateways, and the old id is gone.
        await Until(() => { lock (Engine) return Engine.Gateways.Count == 2 && !Engine.Gateways.ContainsKey(alpha); });
        var routes = Routes().Where(r => !r.Excluded).ToList();
        Assert.Equal(2, routes.Count);
        // The routes are re-added under the site's new id.
        Assert.Contains(routes, r => r.Address == "10.1.0.0" && r.SiteId == Gateway("alpha"));
        Assert.Contains(routes, r => r.Address == "10.2.0.0" && r.SiteId == Gateway("beta"));

        // A new deployment without beta leaves no route of beta.
        _driver.SynchronizeSiteConfig(Config(NewSite("alpha", "100.64.0.2", "10.1.0.0/16")));
        await Until(() => { lock (Engine) return Engine.Gateways.Count == 1 && Engine.Gateways.ContainsValue("alpha"); });
        // Beta's route leaves the engine together with beta.
        Assert.DoesNotContain(Routes(), r => r.Address == "10.2.0.0");
    }
}

/// <summary>
/// A signed-in Lite session: the parts ConnectedLogicFactory builds, ticked as SessionLogic ticks
/// them, with the session's driver joined to a proxy device.
/// </summary>
[Collection("proxy device")]
public sealed class ProxySessionTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("proxy-session-").FullName;
    private readonly DriverService _gateways = new();
    private readonly TokenProvider _tokens = new();
    private readonly SessionDetailsHandler _details = new();
    private readonly SiteStatusProvider _siteStatus;
    private readonly VpnDriverLogic _driverLogic;
    private readonly UserActionLifeCycleLogic _userActions;
    private readonly Client.Logic.Components.Sites.SitesLogic _sites;
    private readonly ClientAppLogic _apps;
    private readonly FileProxyAutoConfig _os;
    private readonly SdpProxyWrapper.ProxyState _engine;
    /// <summary>
    /// Session clock for the ticks, starting at 1 and advanced by one per tick.
    /// </summary>
    private Time _now = 1;

    public ProxySessionTests()
    {
        SdpProxyWrapper.GatewayRelayPort = _gateways.Start(0);
        var ca = TestTlsServer.CreateCa("session CA");
        var storage = new JsonSecureStorage(_folder);
        var appConfig = new AppConfiguration(new JsonSettingsManager(_folder), storage);
        // The session CA signs the VPN certificate loaded below.
        var certificates = new Client.Logic.Provider.CertificateProvider(storage, _tokens) { CaCertificate = ca.ExportCertificatePem() };
        // OS proxy settings kept in the test folder.
        _os = new FileProxyAutoConfig(_folder);
        var driver = new ProxyVpnDriver(new ProxyVpnDevice(_os));
        _engine = SdpProxyWrapper.Proxies.Last();
        // Built for the Lite client type, with the same driver, tokens and certificates the
        // session parts will use.
        var factory = new ConnectedLogicFactory(_tokens, certificates, null, new DeviceClaimsHandler(null, appConfig, ClientType.Lite),
            new Client.Logic.Components.Ui.ActionCenter(appConfig.ShortcutHandler), appConfig, driver, null, _details, null, null);
        var loginData = new LoginData { IdentityProvider = new CredentialProvider { Name = "local" } };

        _tokens.ClaimsToken = new ClaimsToken { Token = Jwt("claims-1"), Info = new ClaimsTokenInfo { TokenId = "claims-1", Username = "alice", DistinguishedName = "CN=alice" } };
        // Entitlements for sites "alpha" and "beta", so the session connects to two gateway sites.
        _tokens.AuthorizationData = new AuthorizationData { Tokens = new[] { "alpha", "beta" }.Select(Entitlement).ToList() };
        // A certificate issued by the session CA is stored as the client PKCS#12 under "vpn" and
        // loaded as the VPN certificate.
        using var client = TestTlsServer.CreateServerCertificate(ca);
        storage.StoreClientCertificate("vpn", Convert.ToBase64String(client.Export(X509ContentType.Pkcs12)));
        certificates.RetrieveVpnCertificate(null, storage, "vpn");

        // The parts are created in dependency order: site status feeds the driver logic and the
        // sites logic, and user actions feed sites and client apps. UpdateSiteConfig gives the
        // first ticks a site config to work with.
        _siteStatus = factory.CreateSiteStatusProvider(loginData);
        _driverLogic = factory.CreateVpnDriverLogic(_siteStatus);
        _userActions = factory.CreateUserActionLifeCycleLogic(loginData);
        _sites = factory.CreateSitesLogic(_tokens, _userActions, _siteStatus);
        _apps = factory.CreateClientAppLogic(_tokens, _sites, _userActions);
        _siteStatus.UpdateSiteConfig();
    }

    public void Dispose()
    {
        _driverLogic.Dispose();
        _gateways.Dispose();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// A fixed header and signature part around a payload with jti and an expiry one hour ahead,
    /// encoded as unpadded base64url.
    /// </summary>
    private static string Jwt(string id) =>
        "eyJhbGciOiJIUzI1NiJ9." + Convert.ToBase64String(Encoding.UTF8.GetBytes(new JsonObject { ["jti"] = id, ["exp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600 }.ToJsonString()))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".c2ln";

    private static EntitlementToken Entitlement(string site) => new()
    {
        Raw = Jwt("ent-" + site),
        TokenInfo = new EntitlementTokenInfo { TokenId = "ent-" + site, AllocatedIpv4 = "100.64.0.2" },
        SiteInfo = new Client.Tokens.SiteInfo
        {
            Id = site, Name = site, Routes = [$"10.{site.Length}.0.0/16"],
            Gateways = [new GatewayInfo { Name = "gw-" + site, Host = "127.0.0.1", VpnProtocol = "Udp", Weight = 1 }], ConnectionBrokers = []
        }
    };

    /// <summary>
    /// Runs up to 300 ticks 50 ms apart, about 15 s or more. Each tick advances the clock by one,
    /// then runs user actions, the driver logic, site synchronization and client apps, in that
    /// order. The condition is asserted at the end.
    /// </summary>
    private async Task TickUntilAsync(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++)
        {
            _now = _now + (TimePassed)1;
            await _userActions.ProcessAsync();
            _driverLogic.Process(_now);
            var changed = _siteStatus.GetSitesOnChange(out var sites);
            await _sites.SynchronizeSitesAsync(sites, changed, _now);
            await _apps.ProcessAsync();
            await Task.Delay(50);
        }
        Assert.True(done(), "not reached in time");
    }

    /// <summary>
    /// Both gateway sessions must exist and each must have received a message starting with
    /// "login"; each session's Received list is read under its own lock.
    /// </summary>
    private bool GatewaysLoggedIn() => _gateways.Sessions.Count == 2 && _gateways.Sessions.All(s => { lock (s.Received) return s.Received.Any(r => r.StartsWith("login")); });

    [Fact]
    public async Task The_session_connects_and_signs_in_at_its_gateways_through_the_proxy_device_and_a_suspend_takes_its_sites_out()
    {
        // Once connected, the engine holds both sites and the OS proxy points at its PAC URL.
        await TickUntilAsync(() => _sites.GetConnectedSites() == SessionLogic.ConnectedSitesStatus.All && GatewaysLoggedIn());
        lock (_engine) Assert.Equal(["alpha", "beta"], _engine.Gateways.Values.Order());
        Assert.Equal(_engine.PacUrl, _os.GetOsProxyConfig().AutoConfigUrl);

        _siteStatus.Suspended = true;
        // Suspending takes every site out of the engine, closes the gateway sessions and clears
        // the auto-config URL.
        await TickUntilAsync(() => _sites.GetConnectedSites() == SessionLogic.ConnectedSitesStatus.None && _gateways.Sessions.Count == 0);
        lock (_engine) Assert.Empty(_engine.Gateways);
        Assert.Equal("", _os.GetOsProxyConfig().AutoConfigUrl);

        _siteStatus.Suspended = false;
        // Resuming connects all sites again.
        await TickUntilAsync(() => _sites.GetConnectedSites() == SessionLogic.ConnectedSitesStatus.All);
    }
}
