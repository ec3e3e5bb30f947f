using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Host;

namespace Shared.Tests;

/// <summary>
/// Issue 10: device claims, device scripts and the client update, through the handler that the
/// AppConfiguration builds and the update logic the start hands to LogicFactory.
/// </summary>
public sealed class DeviceClaimsTests : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly string _dir = Directory.CreateTempSubdirectory("claims-test-").FullName;
    private readonly JsonSettingsManager _settings;

    public DeviceClaimsTests()
    {
        _settings = new JsonSettingsManager(_dir);
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// The null provider, except that the MAC addresses come back in another order on each read.
    /// </summary>
    private sealed class ReorderingProvider : NullSystemInformationProvider, ISystemInformationProvider
    {
        private int _reads;
        public new ComparableList GetFilteredMacAddresses() =>
            new(_reads++ % 2 == 0 ? ["0A0000000001", "0A0000000002"] : ["0A0000000002", "0A0000000001"]);
    }

    private DeviceClaimsHandler Handler(ISystemInformationProvider provider = null, ClientType clientType = ClientType.Win)
    {
        var appConfig = new AppConfiguration(_settings, new JsonSecureStorage(_dir)) { DeviceScriptHandler = new LinuxDeviceScriptHandler(_settings) };
        if (provider != null)
        {
            appConfig.SystemInformationProvider = provider;
        }

        return appConfig.CreateDeviceClaimsHandler(null, appConfig, clientType);
    }

    private static OnDemandClaimContract Claim(string name, string command, params (string Key, string Value)[] parameters) =>
        new() { ClaimName = name, Command = command, Parameters = parameters.ToDictionary(p => p.Key, p => p.Value) };

    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    [Fact]
    public async Task SignInClaimsHoldThisMachineAndTheOnDemandChecks()
    {
        var file = Path.Combine(_dir, "probe.txt");
        await File.WriteAllTextAsync(file, "probe");
        var handler = Handler(new LinuxSystemInformationProvider(_settings));
        DeviceClaimsToken updated = null;
        handler.DeviceClaimsUpdated += token => updated = token;

        await handler.StartDeviceClaimsUpdateAsync(
        [
            Claim("probeExists", "fileExists", ("path", file)),
            Claim("probeSize", "fileSize", ("path", file)),
            Claim("probeSha", "fileSha512", ("path", file)),
            Claim("selfRunning", "processRunning", ("name", Process.GetCurrentProcess().ProcessName)),
            Claim("absentSize", "fileSize", ("path", file + ".absent"))
        ], [], _ => []);

        var claims = handler.DeviceClaimsToken.Plain;
        Assert.Same(handler.DeviceClaimsToken, updated);
        var os = Assert.IsType<Os>(claims["os"]);
        Assert.Equal("linux", os.Family);
        Assert.Equal(Environment.MachineName, os.Hostname);
        Assert.Equal(Environment.UserName, claims["currentUser"]);
        Assert.Equal("win", claims["clientType"]);
        Assert.NotNull(claims["clientVersion"]);
        Assert.IsType<ComparableList>(claims["macAddresses"]);
        Assert.IsType<ComparableList>(claims["dnsSuffixes"]);
        Assert.IsType<ComparableList>(claims["clientIPs"]);
        Assert.Equal(true, claims["probeExists"]);
        Assert.Equal(5L, claims["probeSize"]);
        Assert.Equal(Convert.ToHexString(SHA512.HashData("probe"u8.ToArray())).ToLowerInvariant(), claims["probeSha"]);
        Assert.Equal(true, claims["selfRunning"]);
        Assert.Equal(-1L, claims["absentSize"]);
    }

    [Fact]
    public async Task RefreshRaisesAnUpdateOnlyWhenAClaimChangedAndNotForAnotherOrder()
    {
        var file = Path.Combine(_dir, "flag");
        var handler = Handler(new ReorderingProvider());
        var updates = new List<DeviceClaimsToken>();
        handler.DeviceClaimsUpdated += updates.Add;
        List<OnDemandClaimContract> onDemand = [Claim("flag", "fileExists", ("path", file))];

        await handler.StartDeviceClaimsUpdateAsync(onDemand, [], _ => []);
        await handler.StartDeviceClaimsUpdateAsync(onDemand, [], _ => []);
        Assert.Single(updates);

        await File.WriteAllTextAsync(file, "");
        await handler.StartDeviceClaimsUpdateAsync(onDemand, [], _ => []);
        Assert.Equal(2, updates.Count);
        Assert.Equal(true, updates[1].Plain["flag"]);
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
        var good = Encoding.UTF8.GetBytes("echo \"hello $1\"\n");
        var bad = Encoding.UTF8.GetBytes($"touch '{marker}'\necho bad\n");
        var served = new List<DeviceScriptFileContract>
        {
            new() { Name = "hello", Filename = "hello.sh", File = good },
            new() { Name = "evil", Filename = "evil.sh", File = bad }
        };
        var requested = new List<string>();
        // The null provider is not elevated, so scripts may run even when the tests run as root.
        var handler = Handler();

        await handler.StartDeviceClaimsUpdateAsync(
            [Claim("greeting", "runScript", ("name", "hello"), ("args", "world")), Claim("evilOutput", "runScript", ("name", "evil"))],
            [
                new() { Name = "hello", Filename = "hello.sh", ChecksumSha256 = Sha256(good) },
                new() { Name = "evil", Filename = "evil.sh", ChecksumSha256 = Sha256(good) }
            ],
            names => { requested.AddRange(names); return served; });

        var claims = handler.DeviceClaimsToken.Plain;
        Assert.Equal(["evil", "hello"], requested.Order());
        Assert.Equal("hello world", ((string)claims["greeting"]).Trim());
        Assert.False(claims.ContainsKey("evilOutput"));
        Assert.False(File.Exists(marker));
        Assert.False(File.Exists(Path.Combine(_settings.ScriptsPath, "evil.sh")));
        Assert.True(File.GetUnixFileMode(Path.Combine(_settings.ScriptsPath, "hello.sh")).HasFlag(UnixFileMode.UserExecute));
    }

    /// <summary>
    /// Serves one file with an ETag on 127.0.0.1; Fail makes it answer 500.
    /// </summary>
    private sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public byte[] Content = [];
        public bool Fail;
        public string Url { get; }

        public UpdateServer(string fileName)
        {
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
                try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
                var response = context.Response;
                response.StatusCode = Fail ? 500 : 200;
                response.Headers["ETag"] = $"\"{Sha256(Content)[..16]}\"";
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
        public States(IVersionUpdateLogic logic) => logic.UpdateStateChangedAsync += r => { lock (_states) _states.Add(r.State); return Task.CompletedTask; };

        public async Task<List<UpdateClientState>> UntilAsync(UpdateClientState last, int count)
        {
            var until = DateTime.UtcNow + Wait;
            while (DateTime.UtcNow < until)
            {
                lock (_states)
                {
                    if (_states.Count(s => s == last) >= count) return _states.ToList();
                }
                await Task.Delay(20);
            }
            throw new TimeoutException(string.Join(",", _states));
        }
    }

    [Fact]
    public async Task UpdateIsDownloadedIntoTheUpdateFolderThenStartedAndAFailedOneShowsTheError()
    {
        var marker = Path.Combine(_dir, "updated");
        using var server = new UpdateServer("client-update.sh") { Fail = true };
        server.Content = Encoding.UTF8.GetBytes($"echo done > '{marker}'\n");
        var updates = Path.Combine(_dir, "updates");
        var logic = new LinuxVersionUpdateLogic(_settings, updates);
        var states = new States(logic);

        Assert.True(await logic.TriggerVersionUpdateAsync(server.Url, false));
        Assert.Equal([UpdateClientState.Downloading, UpdateClientState.Error], await states.UntilAsync(UpdateClientState.Error, 1));
        Assert.False(logic.HasPendingVersionUpdate());

        server.Fail = false;
        Assert.True(await logic.TriggerVersionUpdateAsync(server.Url, false));
        Assert.Equal(UpdateClientState.Complete, (await states.UntilAsync(UpdateClientState.Complete, 1))[^1]);
        Assert.Equal(server.Content, await File.ReadAllBytesAsync(Path.Combine(updates, "client-update.sh")));
        Assert.True(logic.HasPendingVersionUpdate());

        var (success, error) = await logic.StartUpdatingAsync();
        Assert.True(success, error?.Message);
        var until = DateTime.UtcNow + Wait;
        while (!File.Exists(marker) && DateTime.UtcNow < until) await Task.Delay(20);
        Assert.True(File.Exists(marker));
        Assert.False(logic.HasPendingVersionUpdate());
    }

    [Fact]
    public async Task AFailedDownloadRestoresThePreviousFile()
    {
        var server = new UpdateServer("client-update.sh") { Content = "echo v1\n"u8.ToArray() };
        var file = Path.Combine(_dir, "updates", "client-update.sh");
        var logic = new LinuxVersionUpdateLogic(_settings, Path.Combine(_dir, "updates"));
        var states = new States(logic);
        await logic.TriggerVersionUpdateAsync(server.Url, false);
        await states.UntilAsync(UpdateClientState.Complete, 1);

        server.Content = "echo v2\n"u8.ToArray();
        server.Fail = true;
        await logic.TriggerVersionUpdateAsync(server.Url, false);
        await states.UntilAsync(UpdateClientState.Error, 1);
        Assert.Equal("echo v1\n", await File.ReadAllTextAsync(file));

        server.Dispose();
        await logic.TriggerVersionUpdateAsync(server.Url, false);
        await states.UntilAsync(UpdateClientState.Error, 2);
        Assert.Equal("echo v1\n", await File.ReadAllTextAsync(file));
        Assert.False(File.Exists(file + "_backup"));
    }
}
