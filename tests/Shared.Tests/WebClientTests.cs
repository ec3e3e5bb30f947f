using System.Text.Json;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Host;
using Shared.Service;
using Stubs.Controller;
using VpnDriverService;
using Program = Shared.Host.Program;

namespace Shared.Tests;

/// <summary>
/// Issue 13: the web client (--client-type web), its browser system information and the secure
/// storage that lives in the UI's stored-settings blob.
/// </summary>
public sealed class WebClientTests : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Every start in a test uses this same folder, which Dispose deletes.
    /// </summary>
    private readonly string _settings = Directory.CreateTempSubdirectory("web-test-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_settings, true); } catch (IOException) { }
    }

    private RunningClient Start() => Program.Start(new[] { "--settings", _settings, "--client-type", "web" });

    private static void AssertSuccess(JsonElement result) => Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());

    private static async Task<StartTests.Ui> ReadyUiAsync(RunningClient client, string blob)
    {
        var ui = await StartTests.Ui.ConnectAsync(client.UiPort);
        // A null blob means the UI has no stored settings to offer.
        AssertSuccess(await ui.CallAsync("ready", new { autoLogin = false, storedSettingsBlob = blob }));
        return ui;
    }

    private static async Task StopAsync(RunningClient client, StartTests.Ui ui)
    {
        await ui.ShutdownAsync();
        // Waits up to 30 seconds for the process to finish after shutdown, and throws
        // TimeoutException if it does not.
        await client.Completion.WaitAsync(Wait);
        await ui.DisposeAsync();
    }

    /// <summary>
    /// Polls every 50 ms; the final assert checks again, so a condition that became true right at
    /// the deadline still passes.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        var until = DateTime.UtcNow + Wait;
        while (!condition() && DateTime.UtcNow < until)
            await Task.Delay(50);
        Assert.True(condition(), "timed out");
    }

    private static string[] ProfileNames(JsonElement model) =>
        model.GetProperty("setup").GetProperty("profiles").EnumerateArray().Select(p => p.GetProperty("name").GetString()).ToArray();

    /// <summary>
    /// A blob as the client sends it in storedSettings, holding these profiles.
    /// </summary>
    private static string Blob(params string[] names)
    {
        var data = new SecureStorageData();
        foreach (var name in names)
        {
            // Each profile gets a controller URL whose path is its own name, the fingerprint
            // "ab12" and a new provider id.
            var profile = new Profile(name, new ControllerUrl(new Uri($"https://127.0.0.1:8443/{name}/"), null), "ab12",
                new CredentialProvider { Name = "local", Id = Guid.NewGuid() });
            // Entries are keyed by the profile's ExtractedId, and each value is the profile
            // serialized to a JSON string.
            data.Profiles[profile.ExtractedId] = profile.ToJsonString();
        }
        return Utility.Json.Serializer.ToJson(data);
    }

    [Fact]
    public async Task BrowserFactsFromTheUiGoIntoTheDeviceClaims()
    {
        // What the start builds for --client-type web.
        var settings = new JsonSettingsManager(_settings) { IsWeb = true };
        // Matches the web start: storage that lives only in memory for the UI's blob, and a
        // system-information provider on the settings folder.
        var appConfig = new AppConfiguration(settings, new WebSecureStorage()) { SystemInformationProvider = new WebSystemInformationProvider(_settings) };
        // Port 0 is passed for the TCP text communication.
        var factory = LogicFactory.Web(appConfig, new TcpTextCommunicationFactory("127.0.0.1", 0));
        var rpc = new EmpowerRpcService(factory.StatusProvider, new EmpowerIncomingContractLogic(factory.StatusProvider), true, Guid.NewGuid());
        var browser = new BrowserInformation { Name = "Firefox", Version = "128", Engine = "Gecko", TimeZone = "Europe/Berlin", DeviceType = "desktop", CpuArch = "amd64", ScreenWidth = 1920, ScreenHeight = 1080, Plugins = ["pdf"] };

        var result = await rpc.SetSystemInformationAsync(new SetSystemInformationContract
            { Locale = "de-DE", Os = "Ubuntu 24.04", Version = "1.0", DeviceId = "device-42", Browser = browser, Host = "portal.example.test" });

        Assert.True(result.Success, result.Message);
        // Among the claims, the locale "de-DE" comes back lowercased as "de-de", and the OS family
        // "linux" comes from the name "Ubuntu 24.04".
        var claims = appConfig.SystemInformationProvider.GetSystemClaims(ClientType.Web);
        Assert.Equal(browser, claims["browser"]);
        Assert.Equal("de-de", claims["language"]);
        Assert.Equal("web", claims["clientType"]);
        var os = Assert.IsType<Os>(claims["os"]);
        Assert.Equal("linux", os.Family);
        Assert.Equal("Ubuntu 24.04", os.Name);
        Assert.Equal("device-42", appConfig.SystemInformationProvider.DeviceInfo.DeviceId);
        // The host the browser reported ends up as the app settings' BrowserHost.
        Assert.Equal("portal.example.test", factory.StatusProvider.AppSettings.BrowserHost);
    }

    [Fact]
    public async Task ProfilesOfTheReadyBlobAreLoadedAndComeBackOnTheNextStart()
    {
        var client = Start();
        var ui = await ReadyUiAsync(client, Blob("Lab", "Office"));
        var model = await ui.ModelAsync(m => ProfileNames(m).Length == 2);
        // Order sorts the names, so the order in which profiles load does not matter.
        Assert.Equal(new[] { "Lab", "Office" }, ProfileNames(model).Order());
        Assert.True(model.GetProperty("settings").GetProperty("isWeb").GetBoolean());
        // The check confirms the web client kept its profiles out of the settings folder.
        Assert.False(File.Exists(Path.Combine(_settings, JsonSecureStorage.FileName)), "the web client wrote a storage of its own");
        await StopAsync(client, ui);

        // Without the blob the next start has no profiles: the storage is the UI's.
        client = Start();
        ui = await ReadyUiAsync(client, null);
        // Waits for loading to finish before asserting the list is empty.
        Assert.Empty(ProfileNames(await ui.ModelAsync(m => !m.GetProperty("setup").GetProperty("loading").GetBoolean())));
        await StopAsync(client, ui);
    }

    [Fact]
    public async Task AddingAProfileSendsStoredSettingsThatTheNextStartLoads()
    {
        await using var controller = await ControllerServer.StartAsync(new ControllerData { IdentityProviders = [new() { Name = "local" }] });
        var client = Start();
        var ui = await ReadyUiAsync(client, null);

        // The link names the profile "Office", and the result carries the id the new profile was
        // given.
        var added = await ui.CallAsync("setMimeUrl", new { url = controller.Link("local", "Office"), autoLogin = false });
        AssertSuccess(added);
        // Waits for a storedSettings message that mentions Office, then takes the latest one as
        // the blob for the next start.
        await Until(() => ui.StoredSettings().Any(b => b.Contains("Office")));
        var blob = ui.StoredSettings().Last();
        await StopAsync(client, ui);

        client = Start();
        ui = await ReadyUiAsync(client, blob);
        var id = added.GetProperty("result").GetProperty("id").GetString();
        // The next start must also restore the same profile, with the same id, as the selected
        // one.
        await ui.ModelAsync(m => ProfileNames(m).Contains("Office") &&
            m.GetProperty("setup").GetProperty("selectedProfile") is { ValueKind: JsonValueKind.Object } selected && selected.GetProperty("id").GetString() == id);
        await StopAsync(client, ui);
    }

    [Fact]
    public async Task ABlobThatCannotBeReadIsRefusedAndTheProfilesStay()
    {
        var client = Start();
        var ui = await ReadyUiAsync(client, Blob("Lab"));
        await ui.ModelAsync(m => ProfileNames(m).Length == 1);

        // Three unreadable blobs are tried: text that is not JSON, an array, and a null Profiles.
        // Each ready call still succeeds and brings a new model, but Lab stays and no
        // storedSettings message is sent.
        foreach (var bad in new[] { "not json", "[1, 2]", "{\"Profiles\": null}" })
        {
            // Counting first makes the wait and the assert look only at what this ready call adds.
            var (models, stored) = (ui.Models().Length, ui.StoredSettings().Length);
            AssertSuccess(await ui.CallAsync("ready", new { autoLogin = false, storedSettingsBlob = bad }));
            await Until(() => ui.Models().Length > models);
            Assert.Equal(new[] { "Lab" }, ProfileNames(ui.Models().Last()));
            Assert.Equal(stored, ui.StoredSettings().Length);
        }

        // A readable blob is still taken afterwards.
        AssertSuccess(await ui.CallAsync("ready", new { autoLogin = false, storedSettingsBlob = Blob("Lab", "Office") }));
        await ui.ModelAsync(m => ProfileNames(m).Length == 2);
        await StopAsync(client, ui);
    }

    /// <summary>
    /// Starts a web client whose VPN driver is the stand-in and signs alice in with the UI's
    /// password form until the sites are connected.
    /// </summary>
    private async Task<(RunningClient, StartTests.Ui)> SignInAsync(ControllerServer controller, DriverService driver, bool rememberMe)
    {
        // settings.json is written before the start so the client uses the driver's port.
        File.WriteAllText(Path.Combine(_settings, JsonSettingsManager.FileName), JsonSerializer.Serialize(new { VpnDriverPort = driver.Start(0) }));
        var client = Start();
        var ui = await ReadyUiAsync(client, null);
        AssertSuccess(await ui.CallAsync("setMimeUrl", new { url = controller.Link("local") }));
        await ui.ModelAsync(m => m.GetProperty("actions").EnumerateArray().Any(a => a.GetProperty("type").GetString() == "loginCredentials"));
        // rememberMe is passed straight through to the login call.
        AssertSuccess(await ui.CallAsync("loginCredentials", new { username = "alice", password = "alice-password", rememberMe }));
        await ui.ModelAsync(m => m.GetProperty("connectionStatus").GetString() == "Connected");
        return (client, ui);
    }

    private static ControllerData Data() => ControllerData.Load(Path.Combine(AppContext.BaseDirectory, "controller-data.json"));

    [Fact]
    public async Task SignsInAndConnectsAsAWebClient()
    {
        await using var controller = await ControllerServer.StartAsync(Data());
        using var driver = new DriverService();
        var (client, ui) = await SignInAsync(controller, driver, false);

        // The driver's single session must have logged in to the "Lab" gateway, and the
        // device-claims token payload says "web".
        var gateway = driver.Sessions.Single().GetGateway("Lab");
        Assert.True(gateway.LoggedIn);
        Assert.Equal("web", (string)Gateway.Payload(gateway.DeviceClaimsToken)["clientType"]);
        // The controller must have received exactly one set of device claims.
        Assert.Equal("web", (string)Assert.Single(controller.DeviceClaims)["clientType"]);
        await StopAsync(client, ui);
    }

    [Fact]
    public async Task RememberMeSendsTheCredentialsToTheUiAndTheNextStartSignsInWithThem()
    {
        await using var controller = await ControllerServer.StartAsync(Data());
        using var driver = new DriverService();
        var (client, ui) = await SignInAsync(controller, driver, true);
        // Waits for a blob whose Credentials object has at least one entry.
        await Until(() => ui.StoredSettings().Any(b => JsonDocument.Parse(b).RootElement.GetProperty("Credentials").EnumerateObject().Any()));
        var blob = ui.StoredSettings().Last();
        await StopAsync(client, ui);

        client = Start();
        ui = await StartTests.Ui.ConnectAsync(client.UiPort);
        // With autoLogin true and that blob, the client signs in without a loginCredentials call.
        AssertSuccess(await ui.CallAsync("ready", new { autoLogin = true, storedSettingsBlob = blob }));
        await ui.ModelAsync(m => m.GetProperty("connectionStatus").GetString() == "Connected");
        // Two sets of device claims reached the controller, one for each sign-in.
        Assert.Equal(2, controller.DeviceClaims.Count);
        await StopAsync(client, ui);
    }
}
