/*
 * Runs the components of one signed-in session against a DriverService started on a free loopback
 * port, then checks the commands, tokens and state that the service and the components record. The
 * constructor sets up real settings and secure storage in a temporary folder. It seeds a claims
 * token and two sites' authorization, stores a client certificate, and builds every component
 * through ConnectedLogicFactory, handing earlier components to later ones. TickAsync advances the
 * test's own Time and runs the components in a fixed sequence. Tests push gateway messages, driver
 * notifications or network changes, then call TickUntilAsync until the expected effect shows.
 */
using System.Text;
using System.Text.Json.Nodes;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Communication;
using Shared.Host;
using Shared.Service;
using VpnDriverService;

namespace Shared.Tests;

/// <summary>
/// Issue 9, the connected session: the parts ConnectedLogicFactory builds for one signed-in
/// session, ticked as SessionLogic ticks them, against the stand-in VPN driver service and its
/// gateways on a free port.
/// </summary>
public sealed class ConnectedTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder for settings and secure storage, and
    /// Dispose deletes it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("connected-test-").FullName;
    private readonly DriverService _service = new();
    private readonly TokenProvider _tokens = new();
    private readonly ActionCenter _actionCenter;
    private readonly SessionDetailsHandler _details = new();
    private readonly SiteStatusProvider _siteStatus;
    private readonly VpnDriverLogic _driverLogic;
    private readonly UserActionLifeCycleLogic _userActions;
    private readonly SitesLogic _sites;
    private readonly ClientAppLogic _apps;
    /// <summary>
    /// Set as AppConfiguration's SystemInformationProvider in the constructor, so tests can change
    /// DNS suffixes and the interface list that the device network logic reads.
    /// </summary>
    private readonly Network _network = new();
    private readonly IDeviceNetworkLogic _deviceNetwork;
    /// <summary>
    /// Starts at 1 and moves only through TickAsync or the explicit additions in the failover test.
    /// The same value goes to the driver logic, site synchronization and device network processing.
    /// </summary>
    private Time _now = 1;

    /// <summary>
    /// The device's DNS suffixes, as the test sets them.
    /// </summary>
    private sealed class Network : NullSystemInformationProvider, ISystemInformationProvider
    {
        public List<string> Suffixes = new();
        /// <summary>
        /// Defaults to the machine's real interfaces; a test can swap in a delegate that throws or
        /// returns an empty list.
        /// </summary>
        public Func<IEnumerable<System.Net.NetworkInformation.NetworkInterface>> Interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces;
        /// <summary>
        /// The class lists ISystemInformationProvider again, so calls made through the interface
        /// map to these new members rather than the base class's, even though they only hide the
        /// base methods.
        /// </summary>
        public new IEnumerable<string> GetDnsSuffixes() => Suffixes;
        public new IEnumerable<System.Net.NetworkInformation.NetworkInterface> GetFilteredNetworkInterfaces() => Interfaces();
    }

    public ConnectedTests()
    {
        // Passing 0 lets the service choose a free port, which the driver's TCP communication
        // factory then connects to on 127.0.0.1.
        var port = _service.Start(0);
        var storage = new JsonSecureStorage(_folder);
        var appConfig = new AppConfiguration(new JsonSettingsManager(_folder), storage) { SystemInformationProvider = _network };
        _actionCenter = new ActionCenter(appConfig.ShortcutHandler);
        var certificates = new Client.Logic.Provider.CertificateProvider(storage, _tokens) { CaCertificate = "CA" };
        var driver = new VpnDriver(new TcpTextCommunicationFactory("127.0.0.1", port), appConfig.PlatformTools);
        var factory = new ConnectedLogicFactory(_tokens, certificates, null, new DeviceClaimsHandler(null, appConfig, ClientType.Win),
            _actionCenter, appConfig, driver, null, _details, null, null);
        var loginData = new LoginData { IdentityProvider = new CredentialProvider { Name = "local" } };

        // The claims token expires an hour from now. The authorization holds one entitlement token
        // per site, each site with a single gateway on 127.0.0.1.
        _tokens.ClaimsToken = Claims(3600);
        _tokens.AuthorizationData = Authorization("site-a", "site-b");
        // The certificate is stored under "vpn" and then read back into the certificate provider
        // under that same name.
        storage.StoreClientCertificate("vpn", "CLIENT-CERT");
        certificates.RetrieveVpnCertificate(null, storage, "vpn");

        // The site status provider comes first because the device network, driver and sites logic
        // all take it. The sites logic takes the user actions, and the app logic takes the sites.
        _siteStatus = factory.CreateSiteStatusProvider(loginData);
        _deviceNetwork = factory.CreateDeviceNetworkLogic(_siteStatus);
        _deviceNetwork.Initialize();
        _driverLogic = factory.CreateVpnDriverLogic(_siteStatus);
        _userActions = factory.CreateUserActionLifeCycleLogic(loginData);
        _sites = factory.CreateSitesLogic(_tokens, _userActions, _siteStatus);
        _apps = factory.CreateClientAppLogic(_tokens, _sites, _userActions);
        // Entitlements are parsed once here from the seeded authorization; later token changes in
        // the tests do not re-run this.
        _apps.ParseEntitlementToken(_tokens.AuthorizationData.SiteEntitlements);
        // Routes unreachable-site updates raised by the session details into the sites logic,
        // which is how the fallback-site test sees them.
        _details.OnSitesUnreachableUpdated += _sites.NotifySitesUnreachableUpdated;
        // Builds the initial site configuration from the seeded authorization before any tick
        // runs.
        _siteStatus.UpdateSiteConfig();
    }

    public void Dispose()
    {
        _service.Dispose();
        _deviceNetwork.Dispose();
        // An IOException on delete is swallowed so that a file still in use does not fail the test
        // after it has finished.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// Only the middle part is computed: the payload JSON is base64-encoded, '=' padding is
    /// trimmed, '+' becomes '-' and '/' becomes '_'. The header and signature parts are fixed
    /// literals.
    /// </summary>
    private static string Jwt(JsonObject payload) =>
        $"eyJhbGciOiJIUzI1NiJ9.{Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.ToJsonString())).TrimEnd('=').Replace('+', '-').Replace('/', '_')}.c2ln";

    /// <summary>
    /// exp is now plus lifetime in seconds, so Claims(-10) expired ten seconds ago. jti and TokenId
    /// share the id, which lets gateway notices such as {"id":"claims-1"} match this token.
    /// </summary>
    private static ClaimsToken Claims(int lifetime, string id = "claims-1") => new()
    {
        Token = Jwt(new JsonObject { ["jti"] = id, ["exp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + lifetime }),
        Info = new ClaimsTokenInfo { TokenId = id, Username = "alice", DistinguishedName = "CN=alice" }
    };

    /// <summary>
    /// Each site gets its own entitlement token with id "ent-" plus the site name, for example
    /// "ent-site-b", which the revocation test targets. Every token allocates the same IPv4
    /// address.
    /// </summary>
    private static AuthorizationData Authorization(params string[] sites) => new()
    {
        Tokens = sites.Select(site => new EntitlementToken
        {
            Raw = Jwt(new JsonObject { ["jti"] = "ent-" + site, ["exp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600 }),
            TokenInfo = new EntitlementTokenInfo { TokenId = "ent-" + site, AllocatedIpv4 = "10.0.0.2" },
            SiteInfo = new SiteInfo
            {
                Id = site, Name = site, Description = site.ToUpper(), Gateways = [new GatewayInfo { Name = "gw-" + site, Host = "127.0.0.1", VpnProtocol = "Udp", Weight = 1 }],
                ConnectionBrokers = []
            },
            SiteEntitlements = new SiteEntitlements { Entitlements = [new Entitlement { PolicyNames = ["p"] }] }
        }).ToList(),
        SiteEntitlements = [new SiteEntitlements { Entitlements = [new Entitlement { PolicyNames = ["p"] }] }]
    };

    /// <summary>
    /// One tick of the connected parts in SessionLogic's order.
    /// </summary>
    private async Task TickAsync()
    {
        // Advances the session time by one unit per tick.
        _now = _now + (TimePassed)1;
        await _userActions.ProcessAsync();
        _driverLogic.Process(_now);
        // Returns whether the site configuration changed since the last call, plus the current
        // sites; both go to the synchronization.
        var changed = _siteStatus.GetSitesOnChange(out var sites);
        await _sites.SynchronizeSitesAsync(sites, changed, _now);
        await _apps.ProcessAsync();
        // Runs last so the session details reflect the sites after this tick's synchronization.
        _details.UpdateSites(_sites.GetSites());
    }

    private async Task TickUntilAsync(Func<bool> done)
    {
        // At most 200 ticks with 20 ms pauses (about four seconds plus tick time) before the final
        // assertion fails.
        for (var i = 0; i < 200 && !done(); i++)
        {
            await TickAsync();
            await Task.Delay(20);
        }
        Assert.True(done(), "not reached in time");
    }

    /// <summary>
    /// Fails unless the driver service holds exactly one client session.
    /// </summary>
    private ClientSession Session => Assert.Single(_service.Sessions);

    private List<string> Received
    {
        // Copies the list under a lock on it, so the test reads a snapshot rather than the live
        // list.
        get { lock (Session.Received) return Session.Received.ToList(); }
    }

    private Task ConnectedAsync() =>
        TickUntilAsync(() => _sites.GetConnectedSites() == SessionLogic.ConnectedSitesStatus.All && _sites.Status == LogicStatus.Idle);

    [Fact]
    public async Task SitesAreDeployedOnceAndSignedInWithTheTokens()
    {
        await ConnectedAsync();
        // A second configuration update and tick after connecting must not redeploy: the assertion
        // below expects exactly one deploy command, naming both sites.
        _siteStatus.UpdateSiteConfig();
        await TickAsync();

        Assert.Equal(["deploy site-a,site-b"], Received.Where(r => r.StartsWith("deploy")));
        var gateway = Session.GetGateway("site-a");
        Assert.Equal(_tokens.ClaimsToken.Token, gateway.ClaimsToken);
        Assert.Equal(_tokens.AuthorizationData.Tokens[0].Raw, gateway.EntitlementToken);
        Assert.NotNull(gateway.DeviceClaimsToken);
        Assert.Equal(["site-a", "site-b"], _details.SessionDetails.Sites.Select(site => site.Name));
    }

    [Fact]
    public async Task NewTokensAreSentAndUnreachableSitesGoToTheFallbackSite()
    {
        await ConnectedAsync();
        _tokens.ClaimsToken = Claims(3600, "claims-2");
        // Waits until site-b's gateway holds the new claims token; by then the update-tokens
        // command for site-a must also have been recorded.
        await TickUntilAsync(() => Session.GetGateway("site-b").ClaimsToken == _tokens.ClaimsToken.Token);
        Assert.Contains("update-tokens site-a", Received);

        _service.SetSiteUp("site-b", false);
        // Once site-b is down, site-a's gateway is told that site-b is unreachable, and the
        // overall status drops to Partially.
        await TickUntilAsync(() => Session.GetGateway("site-a").UnreachableSites.SequenceEqual(["site-b"]));
        Assert.Equal(SessionLogic.ConnectedSitesStatus.Partially, _sites.GetConnectedSites());
    }

    [Fact]
    public async Task AGatewayMessageReachesTheUserAndAnAppListTheUi()
    {
        await ConnectedAsync();
        _service.Push("site-a", "display-message", JsonNode.Parse("""{"message":"Patch your laptop","actionIdentifier":"a1"}"""));
        _service.Push("site-a", "app-update", JsonNode.Parse("""{"apps":{"wiki":{"name":"Wiki","uri":"https://wiki.example"}}}"""));
        await TickUntilAsync(() => _actionCenter.GetPendingConsumerActions().OfType<DisplayMessageAction>().Any()
                                   && _actionCenter.AppShortcutStore.GetShortcuts().Any());

        Assert.Equal("Patch your laptop", _actionCenter.GetPendingConsumerActions().OfType<DisplayMessageAction>().Single().Message);
        Assert.Equal("https://wiki.example", _actionCenter.AppShortcutStore.GetShortcuts().Single().Uri);
    }

    [Fact]
    public async Task GatewayTokenNoticesMarkTheTokensAndARemovedSessionSignsInAgain()
    {
        await ConnectedAsync();
        // The renewal notice gives claims-1 60 seconds, which should mark the claims token
        // Expiring. Revoking ent-site-b with no time left should mark the entitlement tokens
        // Expired.
        _service.Push("site-a", "token-renewal-notification", JsonNode.Parse("""{"id":"claims-1","timeLeft":60}"""));
        _service.Push("site-a", "token-revocation", JsonNode.Parse("""{"id":"ent-site-b","reason":"policy","timeLeft":0}"""));
        await TickUntilAsync(() => _tokens.ClaimsTokenValidity == TokenValidity.Expiring && _tokens.EntitlementTokensValidity == TokenValidity.Expired);

        _service.Push("site-a", "session-removed", JsonNode.Parse("""{"reason":"admin"}"""));
        // After the session is removed, site-a is disconnected and signed in again, so the "login
        // site-a" command appears twice in total.
        await TickUntilAsync(() => Received.Contains("disconnect site-a") && Session.GetGateway("site-a").LoggedIn);
        Assert.Equal(2, Received.Count(r => r == "login site-a"));
    }

    [Fact]
    public async Task AGatewayThatDoesNotAnswerInTimeHasTheRequestCancelled()
    {
        // The gateway answers update-tokens only when the client cancels it ($/cancelRequest).
        var (ours, theirs) = Nerdbank.Streams.FullDuplexStream.CreatePair();
        using var gateway = new StreamJsonRpc.JsonRpc(theirs);
        // The handler only finishes when its cancellation token fires, because the infinite delay
        // throws on cancellation.
        Func<object, CancellationToken, Task<bool>> late = async (_, cancel) =>
        {
            await Task.Delay(Timeout.Infinite, cancel);
            return true;
        };
        // Single-object deserialization binds the whole params object to the handler's first
        // parameter.
        gateway.AddLocalRpcMethod(late.Method, late.Target, new StreamJsonRpc.JsonRpcMethodAttribute("update-tokens") { UseSingleObjectParameterDeserialization = true });
        gateway.StartListening();
        using var rpc = new StreamJsonRpc.JsonRpc(ours);
        rpc.StartListening();
        using var channel = new ControlChannelClient(rpc, 1, "gateway");
        var request = channel.BeginUpdateTokens(null, null, null);
        // Polls every 100 ms for the default timeout plus five seconds; for example, a 10000 ms
        // default gives 150 polls.
        for (var i = 0; i < CommunicationHelper.DefaultTimeoutMilliseconds / 100 + 50 && !request.IsCompleted; i++) await Task.Delay(100);
        // The request finishes with an IOException as its error, rather than with the gateway's
        // answer.
        Assert.IsType<IOException>(request.Error);
    }

    [Fact]
    public async Task AnExpiredClaimsTokenRefusedByTheGatewayAsksForANewOne()
    {
        // The claims token expired ten seconds ago, so the gateway refuses the login; the token
        // becomes Expiring, site-a stays signed out and the sites logic keeps working.
        _tokens.ClaimsToken = Claims(-10);
        await TickUntilAsync(() => _tokens.ClaimsTokenValidity == TokenValidity.Expiring);
        Assert.False(Session.GetGateway("site-a").LoggedIn);
        Assert.Equal(LogicStatus.Working, _sites.Status);
    }

    [Fact]
    public async Task DriverResumeRedeploysAndSuspendUndeploys()
    {
        await ConnectedAsync();
        // A pause followed by a resume deploys the sites again, bringing the total number of
        // deploy commands to two.
        _service.Notify("pause", null);
        _service.Notify("resume", null);
        await TickUntilAsync(() => Received.Count(r => r.StartsWith("deploy")) == 2);

        // Suspending and rebuilding the site configuration sends an undeploy and leaves no site
        // connected.
        _siteStatus.Suspended = true;
        _siteStatus.UpdateSiteConfig();
        await TickUntilAsync(() => Received.Contains("undeploy") && _sites.GetConnectedSites() == SessionLogic.ConnectedSitesStatus.None);
    }

    [Fact]
    public async Task ADriverErrorIsAMalfunction()
    {
        await ConnectedAsync();
        _service.Notify("error", new JsonObject { ["code"] = 0, ["message"] = "tunnel device lost" });
        // The pause gives the error notification time to arrive before the next tick, which then
        // throws it as a malfunction carrying the driver's message.
        await Task.Delay(300);
        var e = await Assert.ThrowsAsync<VpnDriverMalfunctionException>(TickAsync);
        Assert.Equal("tunnel device lost", e.Message);
    }

    [Fact]
    public async Task EverySiteDownForAMinuteAsksForCollectiveFailover()
    {
        var asked = 0;
        // Counts each call and returns true once the counter is positive, which is always after
        // the increment.
        _sites.OnAllSitesUnavailableAsync += () => Task.FromResult(++asked > 0);
        await ConnectedAsync();
        _service.SetSiteUp("site-a", false);
        _service.SetSiteUp("site-b", false);
        await TickUntilAsync(() => _sites.GetConnectedSites() == SessionLogic.ConnectedSitesStatus.None);
        // Moves time to five seconds short of the all-sites-down limit, measured from roughly when
        // both sites went down, so no failover is asked yet.
        _now = _now + (TimePassed)(SitesLogic.AllSitesDownSeconds - 5);
        await TickAsync();
        Assert.Equal(0, asked);
        // Ten more units pass the limit, so the next tick asks for failover exactly once.
        _now = _now + (TimePassed)10;
        await TickAsync();
        Assert.Equal(1, asked);
    }

    [Fact]
    public async Task TheTrustedNetworkSuspendsAndLeavingItResumes()
    {
        var events = new List<string>();
        _deviceNetwork.OnSuspendAsync += () =>
        {
            events.Add("suspend");
            // Marks the site status suspended, as the session does when it suspends.
            _siteStatus.Suspended = true;
            return Task.CompletedTask;
        };
        _deviceNetwork.OnResume += () => events.Add("resume");
        // Replacing the authorization sets the trusted-network DNS suffix; the first check finds
        // no matching suffix and raises nothing.
        _tokens.AuthorizationData = new AuthorizationData { TrustedNetworkCheckDnsSuffix = "corp.example" };
        await _deviceNetwork.ProcessAsync(_now);
        Assert.Empty(events);

        // "CORP.example" matches "corp.example" despite the different case, and that match raises
        // the suspend.
        _network.Suffixes = ["home.example", "CORP.example"];
        // _now is not advanced between these calls, so ResetTimeout precedes each ProcessAsync to
        // make it read the network again.
        _deviceNetwork.ResetTimeout();
        await _deviceNetwork.ProcessAsync(_now);
        // Once the trusted suffix is gone, the next check raises the resume.
        _network.Suffixes = ["home.example"];
        _deviceNetwork.ResetTimeout();
        await _deviceNetwork.ProcessAsync(_now);
        Assert.Equal(["suspend", "resume"], events);
    }

    [Fact]
    public async Task AnAddressChangeIsReportedAndAFailedReadDoesNotEscape()
    {
        var changes = 0;
        _deviceNetwork.OnIpAddressChange += () => changes++;
        // The exception from reading interfaces is kept inside ProcessAsync and reports no address
        // change.
        _network.Interfaces = () => throw new IOException("netlink socket closed");
        _deviceNetwork.ResetTimeout();
        await _deviceNetwork.ProcessAsync(_now);
        Assert.Equal(0, changes);

        // A successful read of an empty list differs from what was read before, so one change is
        // reported.
        _network.Interfaces = () => [];
        _deviceNetwork.ResetTimeout();
        await _deviceNetwork.ProcessAsync(_now);
        Assert.Equal(1, changes);
    }
}
