using System.Text.Json;
using Shared.Host;
using Stubs.Controller;
using Program = Shared.Host.Program;

namespace Shared.Tests;

/// <summary>
/// Sign-in jobs through the start (Program) and the UI's JSON-RPC calls, against the stand-in
/// controller on a free port of 127.0.0.1 and a temporary settings folder.
/// </summary>
public sealed class SignInTests : IAsyncLifetime
{
    class FileLog : Shared.Debug.Interfaces.ILogTarget { public void Log(DateTime t, Shared.Debug.LogLevel l, string m) { lock (this) File.AppendAllText("/tmp/x/log.txt", $"{t:HH:mm:ss.fff} {l} {m}\n"); } }
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    private readonly string _settings = Directory.CreateTempSubdirectory("signin-test-").FullName;
    private ControllerServer _controller;
    private RunningClient _client;
    private StartTests.Ui _ui;

    public async Task InitializeAsync()
    {
        _controller = await ControllerServer.StartAsync(ControllerData.Load(Path.Combine(AppContext.BaseDirectory, "controller-data.json")));
    }

    public async Task DisposeAsync()
    {
        await StopClientAsync();
        await _controller.DisposeAsync();
        try { Directory.Delete(_settings, true); } catch (IOException) { }
    }

    private async Task StartClientAsync(bool autoLogin = false)
    {
        _client = Program.Start(new[] { "--settings", _settings });
        _ui = await StartTests.Ui.ConnectAsync(_client.UiPort);
        Success(await _ui.CallAsync("ready", new { autoLogin }));
    }

    private async Task StopClientAsync()
    {
        if (_client == null) return;
        try { await _ui.CallAsync("shutdown"); await _client.Completion.WaitAsync(Wait); } catch (Exception) { }
        await _ui.DisposeAsync();
        _client = null;
    }

    private static void Success(JsonElement result) => Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());

    private static IEnumerable<JsonElement> Actions(JsonElement model) => model.GetProperty("actions").EnumerateArray();

    private static JsonElement? LoginAction(JsonElement model, string type) =>
        Actions(model).Where(a => a.GetProperty("type").GetString() == type).Select(a => (JsonElement?)a).FirstOrDefault();

    private Task<JsonElement> ModelAsync(Func<JsonElement, bool> match) => _ui.ModelAsync(match);

    [Fact]
    public async Task Explore()
    {
        Shared.Debug.Log.AddTarget(new FileLog());
        await StartClientAsync();
        Success(await _ui.CallAsync("setMimeUrl", new { url = _controller.Link("local") }));
        var m = await ModelAsync(m => LoginAction(m, "loginCredentials") != null);
        Console.WriteLine(m);
        Success(await _ui.CallAsync("loginCredentials", new { username = "alice", password = "alice-password", rememberMe = true }));
        await Task.Delay(5000);
        var last = await ModelAsync(m => true);
        File.WriteAllText("/tmp/x/models.txt", string.Join("\n", _ui.GetType().GetField("_models", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).GetValue(_ui) is List<JsonElement> l ? l.Select(e => e.ToString()) : new string[0]));
    }
}
