/*
 * Drives the client's startup and its UI channel the way the UI does. Each test starts Program
 * with its own settings folder, connects a Ui over JSON-RPC, and sends ready. The Ui records
 * pings, setModel pushes, storedSettings blobs and samlLinks under one lock. Tests check the
 * models, the settings file and the zip from saveLogs, and whether the client's Completion
 * finishes. Every scenario ends with StopAsync, which sends shutdown, waits for the client to
 * finish, and then closes the connection.
 */
using System.IO.Compression;
using System.Net.Sockets;
using System.Text.Json;
using Shared.Host;
using StreamJsonRpc;

namespace Shared.Tests;

/// <summary>
/// The start, driven as the UI drives it: Program's own composition, a JSON-RPC client on the UI
/// port (127.0.0.1, one message a line), a temporary settings folder, free ports.
/// </summary>
public sealed class StartTests : IDisposable
{
    /// <summary>
    /// Upper bound for each RPC answer, each model poll and each wait for the client to stop.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with an empty settings
    /// folder.
    /// </summary>
    private readonly string _settings = Directory.CreateTempSubdirectory("start-test-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_settings, true); } catch (IOException) { }
    }

    /// <summary>
    /// The UI's side: answers the client's ping and keeps every setModel.
    /// </summary>
    public sealed class Ui : IAsyncDisposable
    {
        private readonly TcpClient _tcp = new();
        /// <summary>
        /// Guards _models, _stored and SamlLinks, which JsonRpc's dispatch fills while the test
        /// reads them.
        /// </summary>
        private readonly object _lock = new();
        private readonly List<JsonElement> _models = new();
        private JsonRpc _rpc;
        /// <summary>
        /// Incremented with Interlocked for each ping the client sends to this Ui.
        /// </summary>
        public int PingsAnswered;
        private readonly List<string> _stored = new();

        /// <summary>
        /// The browser links (samlLink) received so far.
        /// </summary>
        public readonly List<string> SamlLinks = new();

        /// <summary>
        /// The blobs of the storedSettings received so far.
        /// </summary>
        public string[] StoredSettings() { lock (_lock) return _stored.ToArray(); }

        /// <summary>
        /// Every setModel received so far, the last one last.
        /// </summary>
        public JsonElement[] Models() { lock (_lock) return _models.ToArray(); }

        public static async Task<Ui> ConnectAsync(int port)
        {
            var ui = new Ui();
            await ui._tcp.ConnectAsync("127.0.0.1", port);
            var stream = ui._tcp.GetStream();
            ui._rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()));
            // Every ping from the client is answered true and counted.
            ui._rpc.AddLocalRpcMethod("ping", new Func<bool>(() => { Interlocked.Increment(ref ui.PingsAnswered); return true; }));
            Action<JsonElement> setModel = m => { lock (ui._lock) ui._models.Add(m.Clone()); };
            ui._rpc.AddLocalRpcMethod(setModel.Method, setModel.Target, new JsonRpcMethodAttribute("setModel") { UseSingleObjectParameterDeserialization = true });
            Action<JsonElement> stored = s => { lock (ui._lock) ui._stored.Add(s.GetProperty("storedSettingsBlob").GetString()); };
            ui._rpc.AddLocalRpcMethod(stored.Method, stored.Target, new JsonRpcMethodAttribute("storedSettings") { UseSingleObjectParameterDeserialization = true });
            Action<JsonElement> samlLink = m => { lock (ui._lock) ui.SamlLinks.Add(m.GetProperty("url").GetString()); };
            ui._rpc.AddLocalRpcMethod(samlLink.Method, samlLink.Target, new JsonRpcMethodAttribute("samlLink") { UseSingleObjectParameterDeserialization = true });
            ui._rpc.StartListening();
            return ui;
        }

        /// <summary>
        /// Finishes when the connection ends, including when the client closes it from its side.
        /// </summary>
        public Task Closed => _rpc.Completion;

        /// <summary>
        /// The client may close the channel before its answer to shutdown is out; the stop itself
        /// is what the callers check.
        /// </summary>
        public async Task ShutdownAsync()
        {
            try { AssertSuccess(await CallAsync("shutdown")); }
            catch (ConnectionLostException) { }
        }

        /// <summary>
        /// Unlike SignInTests, success is not asserted here, so callers can check failed answers
        /// too.
        /// </summary>
        public Task<JsonElement> CallAsync(string method, object args = null) =>
            _rpc.InvokeWithParameterObjectAsync<JsonElement>(method, args ?? new { }).WaitAsync(Wait);

        /// <summary>
        /// The first setModel (old or new) that matches.
        /// </summary>
        public async Task<JsonElement> ModelAsync(Func<JsonElement, bool> match)
        {
            // Looks through every model kept so far, not only the newest, and returns the earliest
            // match in arrival order; the timeout message carries the last model to help
            // diagnosis.
            var until = DateTime.UtcNow + Wait;
            while (DateTime.UtcNow < until)
            {
                lock (_lock)
                {
                    foreach (var model in _models.Where(match))
                        return model;
                }
                await Task.Delay(50);
            }
            throw new TimeoutException("no matching setModel; the last: " + Models().LastOrDefault());
        }

        public ValueTask DisposeAsync()
        {
            _rpc?.Dispose();
            _tcp.Dispose();
            return ValueTask.CompletedTask;
        }
    }

    private RunningClient Start() => Program.Start(new[] { "--settings", _settings });

    private static async Task<Ui> ReadyUiAsync(RunningClient client)
    {
        var ui = await Ui.ConnectAsync(client.UiPort);
        // autoLogin is false, so the client stays on its current view and does not try to sign in.
        AssertSuccess(await ui.CallAsync("ready", new { autoLogin = false }));
        return ui;
    }

    internal static void AssertSuccess(JsonElement result) => Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());

    private static async Task StopAsync(RunningClient client, Ui ui)
    {
        // Order matters: shutdown first, then the client's own end within Wait, then the
        // connection is closed.
        await ui.ShutdownAsync();
        await client.Completion.WaitAsync(Wait);
        await ui.DisposeAsync();
    }

    /// <summary>
    /// A model counts as loaded once setup.loading is false.
    /// </summary>
    private static bool Loaded(JsonElement model) => !model.GetProperty("setup").GetProperty("loading").GetBoolean();

    [Fact]
    public async Task ReadyGivesSetModelPingBothWaysAndShutdownStops()
    {
        var client = Start();
        var ui = await ReadyUiAsync(client);

        var model = await ui.ModelAsync(Loaded);
        // With an empty settings folder, the client opens on Setup, Idle, with no profiles.
        Assert.Equal("Setup", model.GetProperty("view").GetString());
        Assert.Equal("Idle", model.GetProperty("connectionStatus").GetString());
        Assert.Equal(0, model.GetProperty("setup").GetProperty("profiles").GetArrayLength());
        Assert.Equal("Win", model.GetProperty("settings").GetProperty("clientType").GetString());

        // The first ping goes from the test to the client; the loop then waits for the client to
        // ping the Ui, so both directions are covered.
        Assert.True((await ui.CallAsync("ping")).GetBoolean());
        var until = DateTime.UtcNow + Wait;
        while (ui.PingsAnswered == 0 && DateTime.UtcNow < until)
            await Task.Delay(50);
        Assert.True(ui.PingsAnswered > 0, "the client did not ping the ready UI");

        await StopAsync(client, ui);
    }

    [Fact]
    public async Task SecondUiIsRefusedWhileOneIsConnected()
    {
        var client = Start();
        var first = await ReadyUiAsync(client);

        var second = await Ui.ConnectAsync(client.UiPort);
        // The client drops the second connection, so Closed finishes and a ping on it throws,
        // while the first Ui keeps working.
        await second.Closed.WaitAsync(Wait);
        await Assert.ThrowsAnyAsync<Exception>(() => second.CallAsync("ping"));

        Assert.True((await first.CallAsync("ping")).GetBoolean());
        await StopAsync(client, first);
    }

    [Fact]
    public async Task ShutsDownTenSecondsAfterTheLastUiLeavesUnlessOneComesBack()
    {
        var client = Start();
        // The first Ui leaves, and one comes back after 3 s. The 9 s that follow bring the time
        // since the first leave to 12 s, past the 10-second limit, so a timer still running from
        // that leave would have stopped the client.
        await (await ReadyUiAsync(client)).DisposeAsync();
        await Task.Delay(TimeSpan.FromSeconds(3));
        var back = await ReadyUiAsync(client);
        await Task.Delay(TimeSpan.FromSeconds(9));
        Assert.False(client.Completion.IsCompleted, "shut down although a UI came back");

        var left = DateTime.UtcNow;
        await back.DisposeAsync();
        await client.Completion.WaitAsync(TimeSpan.FromSeconds(15));
        // Measured from the second leave, the stop must come between 9 and 14 s, around the
        // 10-second limit.
        Assert.InRange((DateTime.UtcNow - left).TotalSeconds, 9, 14);
    }

    [Fact]
    public async Task SettingsFromTheUiAreKeptAcrossARestart()
    {
        var client = Start();
        var ui = await ReadyUiAsync(client);
        AssertSuccess(await ui.CallAsync("setAutoStart", new { autoStart = true }));
        AssertSuccess(await ui.CallAsync("setAutoSaml", new { autoSaml = true }));
        AssertSuccess(await ui.CallAsync("setPinCaching", new { pinCaching = true }));
        AssertSuccess(await ui.CallAsync("setNoIntroMessage", new { noIntroMessage = true }));
        AssertSuccess(await ui.CallAsync("setLocale", new { locale = "fr_FR" }));
        // System information is not in the model; it is read back from the settings file under the
        // names OsName and Browser.
        AssertSuccess(await ui.CallAsync("setSystemInformation", new { locale = "de_DE", os = "TestOS", version = "1", deviceId = "device-1", host = "ui.example", browser = new { name = "TestBrowser" } }));
        await StopAsync(client, ui);

        client = Start();
        ui = await ReadyUiAsync(client);
        // After the restart, the loaded model must report the flags and locale set before it.
        var settings = (await ui.ModelAsync(Loaded)).GetProperty("settings");
        foreach (var name in new[] { "autoStart", "autoSaml", "pinCaching", "noIntroMessage" })
            Assert.True(settings.GetProperty(name).GetBoolean(), name);
        Assert.Equal("fr_FR", settings.GetProperty("locale").GetString());
        var stored = JsonDocument.Parse(File.ReadAllText(Path.Combine(_settings, JsonSettingsManager.FileName))).RootElement;
        Assert.Equal("TestOS", stored.GetProperty("OsName").GetString());
        Assert.Equal("TestBrowser", stored.GetProperty("Browser").GetProperty("name").GetString());
        await StopAsync(client, ui);
    }

    [Fact]
    public async Task SaveLogsAnswersWithAZipOfTheSystemInformation()
    {
        var client = Start();
        var ui = await ReadyUiAsync(client);
        var result = await ui.CallAsync("saveLogs");
        AssertSuccess(result);
        // The result is the path of the written zip, which is deleted after the check.
        var path = result.GetProperty("result").GetString();
        using (var zip = ZipFile.OpenRead(path))
        {
            // Backslashes are turned into forward slashes so the entry names match on any
            // platform.
            var names = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
            Assert.Contains("system/system-info.json", names);
            Assert.Contains("system/settings.json", names);
            Assert.Contains("listening for the UI", ApplicationLog(zip));
        }
        File.Delete(path);
        await StopAsync(client, ui);
    }

    /// <summary>
    /// The client's own log in a log package.
    /// </summary>
    internal static string ApplicationLog(ZipArchive zip)
    {
        // Single throws unless exactly one entry lies under application/.
        using var reader = new StreamReader(zip.Entries.Single(e => e.FullName.StartsWith("application/")).Open());
        return reader.ReadToEnd();
    }

    [Fact]
    public async Task UserApprovalIsKeptAcrossARestart()
    {
        var client = Start();
        var ui = await ReadyUiAsync(client);
        Assert.False((await ui.ModelAsync(Loaded)).GetProperty("setup").GetProperty("userApproval").GetBoolean());
        AssertSuccess(await ui.CallAsync("verifyUserApproval"));
        // verifyUserApproval shows in a later model; the restart then checks that it was saved.
        await ui.ModelAsync(m => m.GetProperty("setup").GetProperty("userApproval").GetBoolean());
        await StopAsync(client, ui);

        client = Start();
        ui = await ReadyUiAsync(client);
        Assert.True((await ui.ModelAsync(Loaded)).GetProperty("setup").GetProperty("userApproval").GetBoolean());
        await StopAsync(client, ui);
    }

    [Fact]
    public async Task UnknownUserActionIdIsAnsweredWithAnError()
    {
        var client = Start();
        var ui = await ReadyUiAsync(client);
        foreach (var method in new[] { "respondUserAction", "respondUserActionBack", "cancelUserAction" })
        {
            // Each of the three methods must answer with success false and a message for an id it
            // does not know.
            var result = await ui.CallAsync(method, new { id = "no-such-action" });
            Assert.False(result.GetProperty("success").GetBoolean(), method);
            Assert.False(string.IsNullOrEmpty(result.GetProperty("message").GetString()), method);
        }
        // The ping shows the failed calls left the connection usable.
        Assert.True((await ui.CallAsync("ping")).GetBoolean());
        await StopAsync(client, ui);
    }
}
