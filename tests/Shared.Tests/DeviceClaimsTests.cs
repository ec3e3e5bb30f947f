/*
 * Tests device claims, device scripts, the sleep monitor and the client update against a
 * controller server. Two tests also start the whole client program over the test's settings
 * folder. SignInAsync composes storage, setup, token and certificate providers, the claims handler
 * and ControllerApi as a session does, initializes the controller and stores a profile. It then
 * requests a claims token and one authorization, so the controller records the device claims it
 * received. Handler builds a claims handler without any controller. Local helpers provide a
 * MAC-reordering provider, a stepping clock, an HTTP file server that can be told to fail, and a
 * recorder that waits for update states.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Host;
using Stubs.Controller;
using VpnDriverService;
using Program = Shared.Host.Program;
using CertificateProvider = Shared.Client.Logic.Provider.CertificateProvider;
using SetupType = Shared.Client.Logic.Components.Setup.Setup;

namespace Shared.Tests;

/// <summary>
/// Issue 10: device claims, device scripts and the client update, through the handler that the
/// AppConfiguration builds and the update logic the start hands to LogicFactory.
/// </summary>
public sealed class DeviceClaimsTests : IAsyncDisposable
{
    /// <summary>
    /// Upper bound for waiting on update states and on the program shutting down.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    private readonly string _dir = Directory.CreateTempSubdirectory("claims-test-").FullName;
    private readonly JsonSettingsManager _settings;

    public DeviceClaimsTests()
    {
        _settings = new JsonSettingsManager(_dir);
    }

    /// <summary>
    /// Set by StartControllerAsync or directly by a test, and disposed only if one was started.
    /// SignInAsync needs it to be set.
    /// </summary>
    private ControllerServer _controller;

    public async ValueTask DisposeAsync()
    {
        if (_controller != null) await _controller.DisposeAsync();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// The null provider, except that the MAC addresses come back in another order on each read.
    /// </summary>
    private sealed class ReorderingProvider : NullSystemInformationProvider, ISystemInformationProvider
    {
        private int _reads;
        /// <summary>
        /// Even-numbered reads return the two addresses in one order and odd reads in the reverse
        /// order. The set never changes, only its order.
        /// </summary>
        public new ComparableList GetFilteredMacAddresses() =>
            new(_reads++ % 2 == 0 ? ["0A0000000001", "0A0000000002"] : ["0A0000000002", "0A0000000001"]);
    }

    private DeviceClaimsHandler Handler(ISystemInformationProvider provider = null, ClientType clientType = ClientType.Win)
    {
        // The script handler works over the same settings, so scripts land under that folder's
        // ScriptsPath.
        var appConfig = new AppConfiguration(_settings, new JsonSecureStorage(_dir)) { DeviceScriptHandler = new LinuxDeviceScriptHandler(_settings) };
        if (provider != null)
        {
            appConfig.SystemInformationProvider = provider;
        }

        // No setup is passed, so this handler is used without a controller profile.
        return appConfig.CreateDeviceClaimsHandler(null, appConfig, clientType);
    }

    private static OnDemandClaimContract Claim(string name, string command, params (string Key, string Value)[] parameters) =>
        new() { ClaimName = name, Command = command, Parameters = parameters.ToDictionary(p => p.Key, p => p.Value) };

    /// <summary>
    /// Lowercase hex SHA-256; UpdateServer uses its first 16 characters as the ETag.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    // ---- the session's controller API as SessionLogicFactory joins it, against the stand-in controller ----

    private async Task<ControllerServer> StartControllerAsync(Action<ControllerData> change = null)
    {
        // One identity provider named "local", one user on it, and one site "Lab" with a single
        // gateway. The change callback can add claims or scripts before the server starts.
        var data = new ControllerData
        {
            IdentityProviders = [new() { Name = "local" }],
            Users = [new() { Username = "alice", Password = "alice-password", Provider = "local" }],
            Sites = [new() { Name = "Lab", Gateways = [new JsonObject { ["name"] = "gw", ["host"] = "127.0.0.1:4433" }] }]
        };
        change?.Invoke(data);
        return _controller = await ControllerServer.StartAsync(data);
    }

    /// <summary>
    /// Signs alice in with a controller API composed as a session's, and authorizes once.
    /// </summary>
    private async Task<(ControllerApi Api, DeviceClaimsHandler Handler, AuthorizationData Authorization)> SignInAsync(ISystemInformationProvider provider)
    {
        var storage = new JsonSecureStorage(_dir);
        var appConfig = new AppConfiguration(_settings, storage) { DeviceScriptHandler = new LinuxDeviceScriptHandler(_settings) };
        // A null provider keeps AppConfiguration's default provider.
        appConfig.SystemInformationProvider = provider ?? appConfig.SystemInformationProvider;
        var setup = new SetupType(_settings, storage, new SessionCollection());
        var tokens = new TokenProvider();
        var certificates = new CertificateProvider(storage, tokens);
        var handler = appConfig.CreateDeviceClaimsHandler(setup, appConfig, ClientType.Win);
        var api = new ControllerApi(storage, appConfig.SystemInformationProvider, certificates, tokens, setup, handler, new OverrideSrcIpProvider(), 5);
        var loginApi = new ControllerLoginApi(api, certificates, storage, tokens, false);
        var url = new ControllerUrl(new Uri($"https://127.0.0.1:{_controller.Port}/"), null);
        // InitializeController yields the identity provider and certificate that the stored
        // profile needs before credentials are set and tokens are requested.
        loginApi.InitializeController(url, _controller.CaFingerprint, "local", null, out var identityProvider, out var certificate, out _);
        setup.StoreProfile(new Profile("Office", url, _controller.CaFingerprint, identityProvider), certificate);
        ((CredentialProvider)identityProvider).Credentials = new Credentials("alice", new SecureBytes(Encoding.UTF8.GetBytes("alice-password")));
        // The claims token is obtained first; the single authorization that follows is when the
        // controller records this sign-in's device claims.
        await api.UpdateClaimsTokenAsync(identityProvider);
        return (api, handler, await api.UpdateEntitlementTokensAsync());
    }

    /// <summary>
    /// With no key, the parameters become an empty JSON object rather than null.
    /// </summary>
    private static JsonObject OnDemand(string name, string command, string key = null, string value = null) => new()
    {
        ["claimName"] = name, ["command"] = command,
        ["parameters"] = key == null ? new JsonObject() : new JsonObject { [key] = value }
    };

    [Fact]
    public async Task SignInSendsThisMachinesClaimsAndTheOnDemandChecksWithTheAuthorization()
    {
        // The probe file holds the five bytes "probe", so probeSize is 5 and probeSha is SHA-512
        // over those bytes.
        var file = Path.Combine(_dir, "probe.txt");
        await File.WriteAllTextAsync(file, "probe");
        await StartControllerAsync(data => data.OnDemandClaims =
        [
            OnDemand("probeExists", "fileExists", "path", file),
            OnDemand("probeSize", "fileSize", "path", file),
            OnDemand("probeSha", "fileSha512", "path", file),
            OnDemand("selfRunning", "processRunning", "name", Process.GetCurrentProcess().ProcessName),
            OnDemand("absentSize", "fileSize", "path", file + ".absent")
        ]);

        await SignInAsync(new HostSystemInformationProvider(_settings));

        var claims = Assert.Single(_controller.DeviceClaims);
        Assert.Equal("linux", (string)claims["os"]!["family"]);
        Assert.Equal(Environment.MachineName, (string)claims["os"]!["hostname"]);
        Assert.Equal(Environment.UserName, (string)claims["currentUser"]);
        Assert.Equal("win", (string)claims["clientType"]);
        Assert.False(string.IsNullOrEmpty((string)claims["clientVersion"]));
        // MAC addresses are compared after sorting, since their order can differ between reads.
        Assert.Equal(DeviceClaimCollector.GetMacAddresses(new LinuxSystemInformationProvider().GetFilteredNetworkInterfaces).Order(),
            claims["macAddresses"]!.AsArray().Select(m => (string)m).Order());
        Assert.NotNull(claims["dnsSuffixes"]);
        Assert.NotNull(claims["clientIPs"]);
        Assert.True((bool)claims["probeExists"]);
        Assert.Equal(5, (long)claims["probeSize"]);
        Assert.Equal(Convert.ToHexStringLower(SHA512.HashData("probe"u8.ToArray())), (string)claims["probeSha"]);
        Assert.True((bool)claims["selfRunning"]);
        // A fileSize claim on a missing path gives -1 rather than being left out.
        Assert.Equal(-1, (long)claims["absentSize"]);
    }

    [Fact]
    public async Task ScheduledRefreshRaisesAnUpdateOnlyWhenAClaimChangedNotForAnotherOrder()
    {
        var file = Path.Combine(_dir, "flag");
        await StartControllerAsync(data => data.OnDemandClaims = [OnDemand("flag", "fileExists", "path", file)]);
        // The reordering provider changes only the MAC order on each read, so a refresh with
        // nothing else different raises no update.
        var (api, handler, _) = await SignInAsync(new ReorderingProvider());
        var updates = new List<DeviceClaimsToken>();
        handler.DeviceClaimsUpdated += updates.Add;

        await api.StartScheduledDeviceClaimUpdateAsync();
        Assert.Empty(updates);

        // Creating the flag file turns the fileExists claim true, and the next refresh raises
        // exactly one update carrying it.
        await File.WriteAllTextAsync(file, "");
        await api.StartScheduledDeviceClaimUpdateAsync();
        Assert.Equal(true, Assert.Single(updates).Plain["flag"]);

        // A fresh authorization sends the current claims, so the controller has now seen false at
        // sign-in and then true.
        await api.UpdateEntitlementTokensAsync();
        Assert.Equal([false, true], _controller.DeviceClaims.Select(c => (bool)c["flag"]));
    }

    [Fact]
    public async Task FromTheStartAClaimChangedOnTheRefreshIntervalReachesTheGateway()
    {
        var file = Path.Combine(_dir, "flag");
        var data = ControllerData.Load(Path.Combine(AppContext.BaseDirectory, "controller-data.json"));
        data.OnDemandClaims = [OnDemand("flag", "fileExists", "path", file)];
        _controller = await ControllerServer.StartAsync(data);
        using var driver = new DriverService();
        // The client talks to this driver service, and claims are refreshed every 1000 ms,
        // presumably milliseconds since the wait below allows up to 30 seconds.
        _settings.Update(s => { s.VpnDriverPort = driver.Start(0); s.DeviceClaimsUpdateInterval = 1000; });
        var client = Program.Start(["--settings", _dir]);
        var ui = await StartTests.Ui.ConnectAsync(client.UiPort);
        await ui.CallAsync("ready", new { autoLogin = false });
        await ui.CallAsync("setMimeUrl", new { url = _controller.Link("local") });
        await ui.ModelAsync(m => m.GetProperty("actions").EnumerateArray().Any(a => a.GetProperty("type").GetString() == "loginCredentials"));
        await ui.CallAsync("loginCredentials", new { username = "alice", password = "alice-password" });
        await ui.ModelAsync(m => m.GetProperty("connectionStatus").GetString() == "Connected");
        // Reads flag from the device claims token held by the Lab gateway. It yields null while
        // there is no session, gateway or token.
        bool? Flag() => driver.Sessions.SingleOrDefault()?.GetGateway("Lab")?.DeviceClaimsToken is { } token ? (bool)Gateway.Payload(token)["flag"] : null;
        Assert.False(Flag());

        await File.WriteAllTextAsync(file, "");
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (Flag() != true && DateTime.UtcNow < until) await Task.Delay(50);
        Assert.True(Flag());
        // The refreshed claims reach the gateway through an update-tokens command for Lab; the
        // list is read under its lock.
        lock (driver.Sessions.Single().Received) Assert.Contains("update-tokens Lab", driver.Sessions.Single().Received);
        await ui.ShutdownAsync();
        await client.Completion.WaitAsync(TimeSpan.FromSeconds(20));
        await ui.DisposeAsync();
    }

    [Fact]
    public async Task AReasonTheUserGaveStaysThroughARefresh()
    {
        var handler = Handler();
        handler.AddReasonClaim("lab", "fixing the lab");

        // With no on-demand claims, the refresh still keeps the reason under the key "reason."
        // plus the name given.
        await handler.StartDeviceClaimsUpdateAsync([], [], _ => []);

        Assert.Equal("fixing the lab", handler.DeviceClaimsToken.Plain["reason.lab"]);
    }

    [Fact]
    public async Task ACommandWithAMissingParameterGivesNoClaimAndTheOthersStay()
    {
        var handler = Handler();

        await handler.StartDeviceClaimsUpdateAsync(
        [
            Claim("noPath", "fileExists"),
            Claim("noScript", "runScript"),
            Claim("unknown", "noSuchCommand", ("path", _dir)),
            Claim("dirSize", "fileSize", ("path", Path.Combine(_dir, "none")))
        ], [], _ => []);

        // A missing parameter or an unknown command drops only that claim, while fileSize on a
        // missing path still yields -1.
        var claims = handler.DeviceClaimsToken.Plain;
        Assert.False(claims.ContainsKey("noPath"));
        Assert.False(claims.ContainsKey("noScript"));
        Assert.False(claims.ContainsKey("unknown"));
        Assert.Equal(-1L, claims["dirSize"]);
    }

    [Fact]
    public async Task DeviceScriptIsDownloadedCheckedAndRunAndAMismatchingOneIsNotRun()
    {
        var marker = Path.Combine(_dir, "ran");
        await StartControllerAsync(data =>
        {
            // The second script declares a ChecksumSha256 of its own; the assertions below expect
            // it to be neither run nor kept on disk.
            data.DeviceScripts =
            [
                new() { Name = "hello", Filename = "hello.sh", Content = "echo \"hello $1\"\n" },
                new() { Name = "evil", Filename = "evil.sh", Content = $"touch '{marker}'\necho bad\n", ChecksumSha256 = new string('0', 64) }
            ];
            data.OnDemandClaims =
            [
                new JsonObject { ["claimName"] = "greeting", ["command"] = "runScript", ["parameters"] = new JsonObject { ["name"] = "hello", ["args"] = "world" } },
                OnDemand("evilOutput", "runScript", "name", "evil")
            ];
        });

        // The null provider (AppConfiguration's default) is not elevated, so scripts run even when
        // the tests run as root.
        var (_, handler, _) = await SignInAsync(null);

        var claims = Assert.Single(_controller.DeviceClaims);
        // The script echoes its argument, so "world" becomes "hello world" in the claim.
        Assert.Equal("hello world", (string)claims["greeting"]);
        // A script that is not run gives a null claim, leaves no marker file and is not kept under
        // ScriptsPath.
        Assert.Null(claims["evilOutput"]);
        Assert.False(File.Exists(marker));
        Assert.False(File.Exists(Path.Combine(_settings.ScriptsPath, "evil.sh")));
        // The script that ran was saved with the owner's execute bit set.
        Assert.True(File.GetUnixFileMode(Path.Combine(_settings.ScriptsPath, "hello.sh")).HasFlag(UnixFileMode.UserExecute));
    }

    /// <summary>
    /// A clock that moves on by Step at each read.
    /// </summary>
    private sealed class SteppingClock : ITimeProvider
    {
        private DateTime _now = DateTime.UtcNow;
        public TimeSpan Step;
        /// <summary>
        /// Each read moves the clock on by Step, so with a five-second step consecutive readings
        /// are five seconds apart however little real time passed.
        /// </summary>
        public DateTime UtcNow => _now += Step;
    }

    [Fact]
    public async Task TheSleepMonitorTakesAGapInTheClockForSleepAndStartsAgainAfterStop()
    {
        var clock = new SteppingClock { Step = TimeSpan.FromSeconds(5) };
        using var monitor = new TimingMonitor(50, 500, clock);
        monitor.Start();
        // Polls up to 100 times at 20 ms for the monitor to report sleep.
        for (var i = 0; i < 100 && !monitor.SleepDetected(); i++) await Task.Delay(20);
        Assert.True(monitor.SleepDetected());

        monitor.Stop();
        // After Stop, the step is set to zero and the monitor restarted; 200 ms later no sleep is
        // reported, so the earlier detection did not carry over.
        clock.Step = TimeSpan.Zero;
        monitor.Start();
        await Task.Delay(200);
        Assert.False(monitor.SleepDetected());
    }

    /// <summary>
    /// Serves one file with an ETag on 127.0.0.1; Fail makes it answer 500.
    /// </summary>
    private sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public byte[] Content { get; set; } = [];
        public bool Fail { get; set; }
        public string Url { get; }

        public UpdateServer(string fileName)
        {
            // Binds a TcpListener to port 0 to learn a free port, releases it, and then gives that
            // port to the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/{fileName}";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = ServeAsync();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, and that ends the serving
                // loop.
                try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
                var response = context.Response;
                response.StatusCode = Fail ? 500 : 200;
                // The ETag is the quoted first 16 hex characters of the content's SHA-256, so it
                // changes whenever the content changes.
                response.Headers["ETag"] = $"\"{Sha256(Content)[..16]}\"";
                // The body is written only for successful GET requests; other methods and failures
                // get the status and headers only.
                if (!Fail && context.Request.HttpMethod == "GET")
                {
                    await response.OutputStream.WriteAsync(Content);
                }
                response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    private sealed class States
    {
        private readonly List<UpdateClientState> _states = new();
        /// <summary>
        /// Every state change is appended under a lock, because the update logic raises events on
        /// its own tasks.
        /// </summary>
        public States(IVersionUpdateLogic logic) => logic.UpdateStateChangedAsync += r => { lock (_states) _states.Add(r.State); return Task.CompletedTask; };

        public async Task<List<UpdateClientState>> UntilAsync(UpdateClientState last, int count)
        {
            var until = DateTime.UtcNow + Wait;
            while (DateTime.UtcNow < until)
            {
                lock (_states)
                {
                    // Returns a copy once the state `last` has been seen at least `count` times.
                    // On timeout it throws with every state recorded so far.
                    if (_states.Count(s => s == last) >= count) return _states.ToList();
                }
                await Task.Delay(20);
            }
            throw new TimeoutException(string.Join(",", _states));
        }
    }

    [Fact]
    public async Task UpdateFromTheControllersUrlIsDownloadedAndTheUiStartsItAndAFailedOneShowsTheError()
    {
        var marker = Path.Combine(_dir, "updated");
        using var server = new UpdateServer("client-update.sh") { Fail = true, Content = Encoding.UTF8.GetBytes($"echo done > '{marker}'\n") };
        await StartControllerAsync(data => data.ClientUpdateUrl = server.Url);
        var (_, _, authorization) = await SignInAsync(null);
        // As Program makes it, over the settings folder; SessionLogic triggers it with the authorization.
        var logic = new LinuxVersionUpdateLogic(_settings, Path.Combine(_dir, "updates"));
        var states = new States(logic);

        // With the server failing, the recorded states are Downloading then Error, and no update
        // is pending.
        Assert.True(await logic.TriggerVersionUpdateAsync(authorization.ClientUpdateUrl, authorization.ForceClientUpdate));
        Assert.Equal([UpdateClientState.Downloading, UpdateClientState.Error], await states.UntilAsync(UpdateClientState.Error, 1));
        Assert.False(logic.HasPendingVersionUpdate());

        server.Fail = false;
        Assert.True(await logic.TriggerVersionUpdateAsync(authorization.ClientUpdateUrl, authorization.ForceClientUpdate));
        // The first two recorded states belong to the failed run, so [2..] checks only the second
        // run's states.
        Assert.Equal([UpdateClientState.Downloading, UpdateClientState.Complete], (await states.UntilAsync(UpdateClientState.Complete, 1))[2..]);
        Assert.Equal(server.Content, await File.ReadAllBytesAsync(Path.Combine(_dir, "updates", "client-update.sh")));

        // A new client over the same settings sees the pending update, and startUpdating runs the
        // downloaded script, which writes the marker file.
        var client = Program.Start(["--settings", _dir]);
        var ui = await StartTests.Ui.ConnectAsync(client.UiPort);
        await ui.CallAsync("ready", new { autoLogin = false });
        await ui.ModelAsync(m => m.GetProperty("hasPendingVersionUpdate").GetBoolean());
        Assert.True((await ui.CallAsync("startUpdating")).GetProperty("success").GetBoolean());
        var until = DateTime.UtcNow + Wait;
        while (!File.Exists(marker) && DateTime.UtcNow < until) await Task.Delay(20);
        Assert.True(File.Exists(marker));
        await ui.ShutdownAsync();
        await client.Completion.WaitAsync(Wait);
        await ui.DisposeAsync();
    }

    [Fact]
    public async Task AFailedDownloadRestoresThePreviousFile()
    {
        var server = new UpdateServer("client-update.sh") { Content = "echo v1\n"u8.ToArray() };
        var file = Path.Combine(_dir, "updates", "client-update.sh");
        var logic = new LinuxVersionUpdateLogic(_settings, Path.Combine(_dir, "updates"));
        var states = new States(logic);
        // The first listener of the completion fails: the file goes, and the next trigger downloads it again.
        var listenerFails = true;
        // States subscribed first, so it records Complete before this listener throws; the failure
        // then adds Error.
        logic.UpdateStateChangedAsync += r => listenerFails && r.State == UpdateClientState.Complete ? throw new IOException("listener failed") : Task.CompletedTask;
        await logic.TriggerVersionUpdateAsync(server.Url, false);
        await states.UntilAsync(UpdateClientState.Error, 1);
        listenerFails = false;
        // A url that is not absolute downloads nothing and leaves the next download free to run.
        await logic.TriggerVersionUpdateAsync("client-update.sh", false);
        // This is the second Complete recorded, hence the count of 2.
        await logic.TriggerVersionUpdateAsync(server.Url, false);
        await states.UntilAsync(UpdateClientState.Complete, 2);
        Assert.Equal("echo v1\n", await File.ReadAllTextAsync(file));

        server.Content = "echo v2\n"u8.ToArray();
        server.Fail = true;
        // A 500 from the server ends in the second Error, and the earlier v1 file is still there
        // afterwards.
        await logic.TriggerVersionUpdateAsync(server.Url, false);
        await states.UntilAsync(UpdateClientState.Error, 2);
        Assert.Equal("echo v1\n", await File.ReadAllTextAsync(file));

        server.Dispose();
        // With the server closed, the download cannot connect: a third Error, v1 still in place
        // and no _backup file left behind.
        await logic.TriggerVersionUpdateAsync(server.Url, false);
        await states.UntilAsync(UpdateClientState.Error, 3);
        Assert.Equal("echo v1\n", await File.ReadAllTextAsync(file));
        Assert.False(File.Exists(file + "_backup"));
    }
}
