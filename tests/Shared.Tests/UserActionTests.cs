using Shared.Client.DeviceClaims;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.App;
using Shared.Host;
using Stubs.Controller;
using VpnDriverService;
using System.Text.Json;
using System.Text.Json.Nodes;
using Program = Shared.Host.Program;

namespace Shared.Tests;

/// <summary>
/// Issue 8, the prompts of a signed-in session. The jobs run from the start: Program signs alice in
/// through the UI's JSON-RPC calls against the stand-in controller, connected through the stand-in
/// VPN driver service. The rules below them run on the user-action logic as ConnectedLogicFactory
/// builds it for one session.
/// </summary>
public sealed class UserActionTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own folder, which holds settings.json and the secure storage and
    /// is removed in DisposeAsync.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("user-action-test-").FullName;
    private ISettingsManager _settings;
    private AppConfiguration _appConfig;
    private ActionCenter _actionCenter;


    /// <summary>
    /// The client's settings (settings.json in the folder) and one session's action center, as
    /// host/Program and LogicFactory make them.
    /// </summary>
    private void StartClient()
    {
        // Settings and secure storage share the one folder, so anything confirmed or stored here
        // stays there between sign-ins.
        _settings = new JsonSettingsManager(_folder);
        _appConfig = new AppConfiguration(_settings, new JsonSecureStorage(_folder));
        _actionCenter = new ActionCenter(_appConfig.ShortcutHandler);
        // As SessionLogic binds it for its session.
        _actionCenter.OnMessageOfTheDayConfirmed += _settings.AddOrUpdateConfirmedMessageOfTheDay;
    }

    /// <summary>
    /// One sign-in: the user-action logic the connected-logic factory makes for the login data.
    /// </summary>
    private UserActionLifeCycleLogic SignIn()
    {
        // The client is built lazily once, so repeated SignIn calls share the settings and action
        // center; a message confirmed in one sign-in is seen by the next.
        if (_settings == null) StartClient();
        // Only the app configuration, the action center and a provider-handler factory are
        // supplied here, with null for the other arguments. The login data names the "local"
        // provider with alice's credentials.
        return new ConnectedLogicFactory(null, null, null, new(null, _appConfig, ClientType.Win), _actionCenter, _appConfig, null,
                new ProviderHandlerFactory(_appConfig.SecureStorage, null, new AppSettings(null), _settings), null, null, null)
            .CreateUserActionLifeCycleLogic(new LoginData { IdentityProvider = new CredentialProvider { Name = "local", Credentials = new("alice", "alice-password") } });
    }

    /// <summary>
    /// Only pending consumer actions that are IUserAction are kept; any other kind is filtered out.
    /// </summary>
    private List<IUserAction> Pending() => _actionCenter.GetPendingConsumerActions().OfType<IUserAction>().ToList();

    /// <summary>
    /// Runs at most 100 rounds of ProcessAsync followed by a 20 ms pause, and stops early once
    /// until is true. It asserts nothing itself, so each caller checks the outcome afterwards.
    /// </summary>
    private static async Task TicksAsync(UserActionLifeCycleLogic logic, Func<bool> until)
    {
        for (var i = 0; i < 100 && !until(); i++)
        {
            await logic.ProcessAsync();
            await Task.Delay(20);
        }
    }

    // ---- The jobs from the start: Program, the stand-in controller and VPN driver, the UI over JSON-RPC ----

    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    /// <summary>
    /// The driver is created with the instance and started on a free port only in StartAsync.
    /// </summary>
    private readonly DriverService _driver = new();
    private ControllerServer _controller;
    private ControllerData _data;
    private RunningClient _client;
    private StartTests.Ui _ui;

    /// <summary>
    /// Nothing is set up here, because each job test starts its own processes through StartAsync.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // The client is stopped before its driver and controller go away.
        await StopAsync();
        _driver.Dispose();
        if (_controller != null) await _controller.DisposeAsync();
        // An IOException during deletion is swallowed, so a file that is still held open does not
        // fail the test.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    private async Task StartAsync(Action<ControllerData> change)
    {
        // The change callback edits the controller data before the server starts. Keeping it in
        // _data lets a test edit it again afterwards, as the profile test does once the port is
        // known.
        var data = ControllerData.Load(Path.Combine(AppContext.BaseDirectory, "controller-data.json"));
        change(_data = data);
        _controller = await ControllerServer.StartAsync(data);
        // settings.json is written before Program starts so the client talks to this driver;
        // driver.Start(0) returns the port it bound.
        File.WriteAllText(Path.Combine(_folder, "settings.json"), JsonSerializer.Serialize(new { VpnDriverPort = _driver.Start(0) }));
        await RestartAsync();
        // setMimeUrl hands the freshly started client the controller link for the "local" identity
        // provider.
        await _ui.CallAsync("setMimeUrl", new { url = _controller.Link("local") });
    }

    private async Task RestartAsync()
    {
        await StopAsync();
        // A restart reuses the same folder, so stored settings and confirmations carry over to the
        // new process.
        _client = Program.Start(new[] { "--settings", _folder });
        _ui = await StartTests.Ui.ConnectAsync(_client.UiPort);
        // With autoLogin false, sign-in waits for an explicit loginCredentials call.
        await _ui.CallAsync("ready", new { autoLogin = false });
    }

    private async Task StopAsync()
    {
        if (_client == null) return;
        // A failed shutdown, or a client that does not finish within 20 seconds, is swallowed so
        // that cleanup continues.
        try { await _ui.ShutdownAsync(); await _client.Completion.WaitAsync(Wait); } catch (Exception) { }
        await _ui.DisposeAsync();
        _client = null;
    }

    /// <summary>
    /// The latest setModel once it matches.
    /// </summary>
    private async Task<JsonElement> LatestAsync(Func<JsonElement, bool> match)
    {
        // Polls every 50 ms for up to 20 seconds, and only the latest model is tested, so a
        // matching model that has already been replaced is not returned.
        for (var until = DateTime.UtcNow + Wait; DateTime.UtcNow < until; await Task.Delay(50))
            if (_ui.Models().LastOrDefault() is { ValueKind: JsonValueKind.Object } model && match(model)) return model;
        throw new TimeoutException("no matching setModel; the last: " + _ui.Models().LastOrDefault());
    }

    private static List<JsonElement> Actions(JsonElement model) => model.GetProperty("actions").EnumerateArray().ToList();

    /// <summary>
    /// Returns a predicate, so a one-off check can be written as Showing(type)(model).
    /// </summary>
    private static Func<JsonElement, bool> Showing(string type) => m => Actions(m).Any(a => a.GetProperty("type").GetString() == type);

    private async Task<JsonElement> RpcAsync(string method, object args)
    {
        var result = await _ui.CallAsync(method, args);
        // A call whose result has success false fails the test, with the method name and the whole
        // result in the message.
        Assert.True(result.GetProperty("success").GetBoolean(), method + ": " + result);
        return result;
    }

    private async Task<JsonElement> SignInAsync()
    {
        // Waits for the credentials prompt before answering it, then returns the first latest
        // model whose status is Connected.
        await LatestAsync(Showing("loginCredentials"));
        await RpcAsync("loginCredentials", new { username = "alice", password = "alice-password" });
        return await LatestAsync(m => m.GetProperty("connectionStatus").GetString() == "Connected");
    }

    private async Task<JsonElement> ActionAsync(string type) =>
        Actions(await LatestAsync(Showing(type))).Single(a => a.GetProperty("type").GetString() == type);

    /// <summary>
    /// Waits until the latest model no longer shows an action of that type.
    /// </summary>
    private Task GoneAsync(string type) => LatestAsync(m => !Showing(type)(m));

    [Fact]
    public async Task MessageOfTheDayIsShownFullScreenAndConfirmedWithHideNotAgainAfterARestart()
    {
        await StartAsync(data => data.MessageOfTheDay = "Maintenance at 8");
        await SignInAsync();
        var motd = await ActionAsync("messageOfTheDay");
        Assert.Equal("Maintenance at 8", motd.GetProperty("message").GetString());
        Assert.True(motd.GetProperty("showFullscreen").GetBoolean());
        // The message's collective is expected to be the controller host, 127.0.0.1.
        Assert.Equal("127.0.0.1", motd.GetProperty("collective").GetString());

        // Confirming with hideMessage true is what must keep the message away after the restart
        // below.
        await RpcAsync("confirmMessageOfTheDay", new { id = motd.GetProperty("id").GetString(), hideMessage = true });
        await GoneAsync("messageOfTheDay");

        await RestartAsync();
        Assert.False(Showing("messageOfTheDay")(await SignInAsync()));
        // The ping gives the client one more exchange before the last model is checked again.
        await _ui.CallAsync("ping");
        Assert.False(Showing("messageOfTheDay")(_ui.Models().Last()));
    }

    [Fact]
    public async Task PasswordExpiryWarningGivenAtSignInStaysUntilAcknowledged()
    {
        // A fixed UTC expiry date makes the ISO string compared below exact.
        await StartAsync(data => data.Users.Single(u => u.Username == "alice").PasswordExpires = new DateTime(2030, 1, 2, 0, 0, 0, DateTimeKind.Utc));
        await SignInAsync();
        var warning = await ActionAsync("passwordExpiration");
        Assert.Equal("2030-01-02T00:00:00Z", warning.GetProperty("expires").GetString());

        // Deactivating the warning only has to succeed; the warning must still be showing
        // afterwards.
        await RpcAsync("deactivateUserAction", new { id = "password-expiration" });
        await _ui.CallAsync("ping");
        Assert.True(Showing("passwordExpiration")(_ui.Models().Last()));

        // Responding acknowledges the warning, and only then does it leave.
        await RpcAsync("respondUserAction", new { id = "password-expiration" });
        await GoneAsync("passwordExpiration");
    }

    [Fact]
    public async Task ProfileConfigurationPushedByTheAdministratorIsPromptedAndAppliedWhenAccepted()
    {
        await StartAsync(_ => { });
        // The profile settings are set after the controller starts because they need its port and
        // CA fingerprint.
        _data.ProfileSettings = JsonNode.Parse(JsonSerializer.Serialize(new
        {
            controlledByAdmin = true,
            profiles = new[] { new { name = "Office", controllerUrl = $"https://127.0.0.1:{_controller.Port}", identityProviderName = "local", caFingerprint = _controller.CaFingerprint } }
        })).AsObject();
        await SignInAsync();
        await ActionAsync("profileConfigurationUpdate");
        // Before the prompt is accepted, the stored profile is not yet marked configuredByAdmin.
        Assert.False(_ui.Models().Last().GetProperty("setup").GetProperty("profiles")[0].GetProperty("configuredByAdmin").GetBoolean());

        await RpcAsync("respondUserAction", new { id = "profile-configuration-update" });
        await LatestAsync(m => !Showing("profileConfigurationUpdate")(m) &&
                               m.GetProperty("setup").GetProperty("profiles")[0].GetProperty("configuredByAdmin").GetBoolean() &&
                               m.GetProperty("setup").GetProperty("selectedProfile").GetProperty("name").GetString() == "Office");

        // The next sign-in keeps the new name and has nothing more to apply.
        await RpcAsync("logout", new { });
        // Counting the models seen so far lets the check below look only at those sent after the
        // new sign-in.
        var seen = _ui.Models().Length;
        await SignInAsync();
        // One second gives a late prompt time to show up before the absence is asserted.
        await Task.Delay(1000);
        Assert.DoesNotContain(_ui.Models().Skip(seen), m => Showing("profileConfigurationUpdate")(m));
        Assert.Equal("Office", _ui.Models().Last().GetProperty("setup").GetProperty("selectedProfile").GetProperty("name").GetString());
        // The secure-storage file holds a Profiles object with one entry whose value is the
        // profile as a JSON string, so it is parsed a second time.
        var stored = JsonDocument.Parse(File.ReadAllText(Path.Combine(_folder, JsonSecureStorage.FileName))).RootElement.GetProperty("Profiles");
        Assert.Equal("Office", JsonDocument.Parse(Assert.Single(stored.EnumerateObject()).Value.GetString()).RootElement.GetProperty("name").GetString());
    }

    [Fact]
    public async Task LaunchingALinkTheClientCannotOpenShowsTheUnsupportedShortcutNotice()
    {
        await StartAsync(_ => { });
        // Before the sign-in has completed, the notice waits for it.
        await LatestAsync(Showing("loginCredentials"));
        // The rdp link is launched before sign-in has completed.
        await RpcAsync("launchApp", new { uri = "rdp://files.internal", source = "File server" });
        await SignInAsync();
        var notice = await ActionAsync("unsupportedShortcut");
        Assert.Equal("File server", notice.GetProperty("source").GetString());
        await RpcAsync("cancelUserAction", new { id = notice.GetProperty("id").GetString() });
        await GoneAsync("unsupportedShortcut");

        // After the first notice is cancelled, a second launch produces a new notice carrying the
        // new source.
        await RpcAsync("launchApp", new { uri = "rdp://wiki.internal", source = "Wiki" });
        Assert.Equal("Wiki", (await ActionAsync("unsupportedShortcut")).GetProperty("source").GetString());
    }

    [Fact]
    public async Task UiAnswersActivateDeactivateRespondBackAndCancelAGatewaysPrompts()
    {
        await StartAsync(_ => { });
        await SignInAsync();
        // One of two remedies, as a gateway asks for them: the password again or a reason.
        _driver.Push("Head office", "remedy-actions-one-of", JsonNode.Parse(JsonSerializer.Serialize(new
        {
            groupId = "g1", displayName = "Finance", actions = new object[]
            {
                new { type = "password-authentication", message = "Enter your password", actionIdentifier = "pw", providerId = _data.IdentityProviders[0].Id.ToString(), claimSuffix = "pw" },
                new { type = "reason", message = "Why?", actionIdentifier = "why", claimSuffix = "why" }
            }
        })));
        // The reason prompt appearing shows the group has arrived; the prompt ids are the
        // actionIdentifier values "pw" and "why".
        await ActionAsync("reason");
        // Activating and deactivating only have to succeed here.
        await RpcAsync("activateUserAction", new { id = "pw" });
        await RpcAsync("deactivateUserAction", new { id = "pw" });

        // A wrong password sets an errorMessage object on "pw", while both prompts of the group
        // stay.
        await RpcAsync("respondPassword", new { id = "pw", value = "not-the-password" });
        var error = await LatestAsync(m => Actions(m).Any(a => a.GetProperty("id").GetString() == "pw" && a.GetProperty("errorMessage").ValueKind == JsonValueKind.Object));
        Assert.Equal(2, Actions(error).Count);
        // Going back clears the error, so errorMessage becomes JSON null.
        await RpcAsync("respondUserActionBack", new { id = "pw" });
        await LatestAsync(m => Actions(m).Any(a => a.GetProperty("id").GetString() == "pw" && a.GetProperty("errorMessage").ValueKind == JsonValueKind.Null));

        // Answering one prompt of the group removes the group; an answer for it afterwards is refused.
        await RpcAsync("respondReason", new { id = "why", value = "Month end" });
        await LatestAsync(m => Actions(m).Count == 0);
        // This call is made directly rather than through RpcAsync because a false success is the
        // expected result.
        Assert.False((await _ui.CallAsync("respondUserAction", new { id = "pw" })).GetProperty("success").GetBoolean());

        // cancel: a code prompt with no push pending leaves.
        _driver.Push("Head office", "otp-authentication", JsonNode.Parse(JsonSerializer.Serialize(new { message = "Enter the code", actionIdentifier = "code", providerId = _data.IdentityProviders[0].Id.ToString(), claimSuffix = "otp" })));
        // The pushed code prompt shows as type "otp", and its id is "code".
        await ActionAsync("otp");
        await RpcAsync("cancelUserAction", new { id = "code" });
        await LatestAsync(m => Actions(m).Count == 0);
        // The ping makes sure no later model brings the prompt back.
        await _ui.CallAsync("ping");
        Assert.Empty(Actions(_ui.Models().Last()));
    }

    // ---- The rules the jobs rest on ----

    [Fact]
    public async Task MessageOfTheDayConfirmedWithoutHideOrChangedComesBack()
    {
        // The first message is confirmed under the id "message-of-the-day" without hiding it.
        var logic = SignIn();
        await logic.ConsumeAsync(MotdConsumable.GetFullScreen("ctl.example", "First"));
        await _actionCenter.ConfirmMessageOfTheDayAsync("message-of-the-day", false);
        await logic.DisposeAsync();

        // The second sign-in must show the same message again, which Assert.Single checks; this
        // time it is confirmed with hide.
        logic = SignIn();
        await logic.ConsumeAsync(MotdConsumable.GetFullScreen("ctl.example", "First"));
        await _actionCenter.ConfirmMessageOfTheDayAsync(Assert.Single(Pending()).Id, true);
        await logic.DisposeAsync();

        // A third sign-in with different text must still show it, because hiding "First" does not
        // cover "Second".
        logic = SignIn();
        await logic.ConsumeAsync(MotdConsumable.GetFullScreen("ctl.example", "Second"));
        Assert.Equal("Second", Assert.Single(Pending()).Message);
    }

    [Fact]
    public async Task ProfileConfigurationWithdrawnBeforeTheTickIsNotAppliedAndANewOneIsPromptedAgain()
    {
        var logic = SignIn();
        var applied = new List<string>();
        // The consumable's callback records "first" if the update is ever applied.
        await logic.ConsumeAsync(new ProfileConfigurationUpdateConsumable(() => { applied.Add("first"); return Task.CompletedTask; }));
        // The user accepts, but the administrator withdraws the update before the session's tick.
        await Assert.Single(Pending()).SubmitAsync();
        // The withdrawal comes before ProcessAsync, so the tick finds nothing to apply and no
        // prompt is left.
        await logic.RemoveRequestsAsync(typeof(ProfileConfigurationUpdateAction));
        await logic.ProcessAsync();
        Assert.Empty(applied);
        Assert.Empty(Pending());

        await logic.ConsumeAsync(new ProfileConfigurationUpdateConsumable(() => { applied.Add("second"); return Task.CompletedTask; }));
        await Assert.Single(Pending()).SubmitAsync();
        // Ticks until the prompt is gone; only the second update must have been applied.
        await TicksAsync(logic, () => Pending().Count == 0);
        Assert.Equal(["second"], applied);
    }

    [Fact]
    public async Task ATokenRenewalWhosePromptWasCancelledIsPromptedForAgain()
    {
        var logic = SignIn();
        var done = new List<string>();
        await logic.ConsumeAsync(new TokenRenewalConsumable(() => done.Add("first")));
        // Cancelling removes the renewal prompt without running its callback.
        await Assert.IsType<RenewCredentialsAction>(Assert.Single(Pending())).CancelAsync();
        Assert.Empty(Pending());

        await logic.ConsumeAsync(new TokenRenewalConsumable(() => done.Add("second")));
        var renewal = Assert.IsType<RenewCredentialsAction>(Assert.Single(Pending()));
        // The password is set on the action before it is submitted, and the ticks run until the
        // callback fires.
        renewal.Password = "alice-password";
        await renewal.SubmitAsync();
        await TicksAsync(logic, () => done.Count > 0);
        Assert.Equal(["second"], done);
    }
}
