using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Gateway.Types;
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
public sealed class ProxyTests : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    private readonly DriverService _gateways = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("proxy-test-").FullName;
    private readonly OsSettings _os = new();
    private readonly OsProxyConfig _original;
    private readonly ProxyVpnDevice _device;
    private readonly SdpProxyWrapper.ProxyState _engine;
    private readonly ProxyVpnDriver _driver;
    private readonly X509Certificate2 _ca = TestTlsServer.CreateCa("proxy test CA");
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
        SdpProxyWrapper.GatewayRelayPort = _gateways.Start(0);
        _original = _os.Current;
        _device = new ProxyVpnDevice(_os);
        _engine = SdpProxyWrapper.Proxies.Last();
        _driver = new ProxyVpnDriver(_device);
        _driver.OnSiteStatusChanged += (sites, _, _) => { lock (_lock) _sites = sites; };
        _driver.OnControlChannelMessageReceived += (site, message) => { lock (_lock) _received.Add((site, JsonNode.Parse(message.ToString()!)!)); };
        _driver.Connect();
    }

    public void Dispose()
    {
        _driver.UnDeploy();
        _driver.Dispose();
        _gateways.Dispose();
        Directory.Delete(_folder, true);
    }

    private string ClientCertificate(DateTimeOffset notBefore)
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

    private SiteConfig Config(params Site[] sites) => Config(ClientCertificate(DateTimeOffset.UtcNow.AddHours(-1)), sites);

    private SiteConfig Config(string clientCertificate, params Site[] sites)
    {
        var pac = Path.Combine(_folder, "policy.pac");
        File.WriteAllText(pac, "function FindProxyForURL(url, host) { return \"DIRECT\"; }");
        return new SiteConfig(sites.ToList())
        {
            VpnCertificate = clientCertificate, CaCertificate = _ca.ExportCertificatePem(), ProxyAutoConfigUrl = new Uri(pac).AbsoluteUri
        };
    }

    private SdpProxyWrapper.ProxyState Engine => _engine;

    private static async Task Until(Func<bool> done)
    {
        var until = DateTime.UtcNow + Wait;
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
        lock (_lock) return !_device.IsRedeploying && sites.All(s => _sites.Statuses.TryGetValue(s, out var status) && status.SiteState == SiteState.Connected);
    });

    private List<(string Address, string Prefix, long SiteId, bool Excluded)> Routes()
    {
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
        lock (Engine) Assert.Equal(new[] { "alpha", "beta" }, Engine.Gateways.Values.Order());
        var routes = Routes();
        Assert.Contains("FindProxyForURL", Engine.CurrentPacScript);
        Assert.Contains(routes, r => r.Address == "10.3.0.0" && r.Prefix == "16" && Engine.Gateways[r.SiteId] == "beta" && !r.Excluded);
        Assert.Contains(routes, r => r.Address == "10.9.9.9" && Engine.Gateways[r.SiteId] == "alpha" && r.Excluded);
        Assert.Equal(Engine.PacUrl, _os.Current.AutoConfigUrl);
        Assert.Equal("alpha-gw", _sites.Statuses["alpha"].Gateway);
    }

    [Fact]
    public async Task Control_channel_messages_go_to_the_gateway_and_back()
    {
        _driver.SynchronizeSiteConfig(Config(NewSite("alpha", "100.64.0.2", "10.1.0.0/16")));
        await Connected("alpha");

        Send("alpha", """{"jsonrpc":"2.0","id":7,"method":"login","params":{"claimsToken":"c","entitlementToken":"e","untrustedClaimsToken":"d","version":1}}""");
        await Until(() => { lock (_lock) return _received.Count > 0; });
        Assert.Equal("alpha", _received[0].Site);
        Assert.Equal(7, (int)_received[0].Message["id"]!);
        Assert.True((bool)_received[0].Message["result"]!);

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

        _driver.SynchronizeSiteConfig(Config());

        lock (Engine)
        {
            Assert.Empty(Engine.Gateways);
            Assert.Empty(Engine.Routes);
        }
        Assert.Same(_original, _os.Current);
        Assert.Equal(SiteState.Disconnected, _sites.Statuses.GetValueOrDefault("alpha")?.SiteState ?? SiteState.Disconnected);
        await Until(() => _gateways.Sessions.Count == 0);
    }

    [Fact]
    public async Task A_site_whose_tls_fails_is_retried_until_it_connects()
    {
        // The client certificate is valid only from a few seconds on, as with a clock behind.
        _driver.SynchronizeSiteConfig(Config(ClientCertificate(DateTimeOffset.UtcNow.AddSeconds(3)), NewSite("alpha", "100.64.0.2", "10.1.0.0/16")));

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
        long Gateway(string site) { lock (Engine) return Engine.Gateways.Single(g => g.Value == site).Key; }
        var alpha = Gateway("alpha");

        // The gateway drops the site: it is taken out of the engine with its routes and comes back.
        _gateways.SetSiteUp("alpha", false);
        await Until(() => { lock (Engine) return Engine.Gateways.Count == 2 && !Engine.Gateways.ContainsKey(alpha); });
        var routes = Routes().Where(r => !r.Excluded).ToList();
        Assert.Equal(2, routes.Count);
        Assert.Contains(routes, r => r.Address == "10.1.0.0" && r.SiteId == Gateway("alpha"));
        Assert.Contains(routes, r => r.Address == "10.2.0.0" && r.SiteId == Gateway("beta"));

        // A new deployment without beta leaves no route of beta.
        _driver.SynchronizeSiteConfig(Config(NewSite("alpha", "100.64.0.2", "10.1.0.0/16")));
        await Until(() => { lock (Engine) return Engine.Gateways.Count == 1 && Engine.Gateways.ContainsValue("alpha"); });
        Assert.DoesNotContain(Routes(), r => r.Address == "10.2.0.0");
    }
}
