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
using Shared.Host;

namespace Shared.Tests;

/// <summary>
/// Issue 8, the prompts of a signed-in session: the action center and the user-action logic as
/// LogicFactory and ConnectedLogicFactory build them for one session.
/// </summary>
public sealed class UserActionTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("user-action-test-").FullName;
    private ISettingsManager _settings;
    private AppConfiguration _appConfig;
    private ActionCenter _actionCenter;

    public UserActionTests() => StartClient();

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// The client's settings (settings.json in the folder) and one session's action center, as
    /// host/Program and LogicFactory make them.
    /// </summary>
    private void StartClient()
    {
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
        return new ConnectedLogicFactory(null, null, null, new(null, _appConfig, ClientType.Win), _actionCenter, _appConfig, null, null, null, null, null)
            .CreateUserActionLifeCycleLogic(new LoginData { IdentityProvider = new CredentialProvider { Name = "local" } });
    }

    private List<IUserAction> Pending() => _actionCenter.GetPendingConsumerActions().OfType<IUserAction>().ToList();

    private static async Task TicksAsync(UserActionLifeCycleLogic logic, Func<bool> until)
    {
        for (var i = 0; i < 100 && !until(); i++)
        {
            await logic.ProcessAsync();
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task MessageOfTheDayIsShownFullScreenAndConfirmingWithHideKeepsItAway()
    {
        var logic = SignIn();
        await logic.ConsumeAsync(new List<IConsumable> { MotdConsumable.GetFullScreen("ctl.example", "Maintenance at 8") });

        var motd = Assert.IsType<MessageOfTheDayAction>(Assert.Single(Pending()));
        Assert.True(motd.ShowFullscreen);
        Assert.Equal("ctl.example", motd.Collective);

        await _actionCenter.ConfirmMessageOfTheDayAsync(motd.Id, true);
        Assert.Empty(Pending());
        Assert.True(_settings.IsConfirmedMessageOfTheDay("ctl.example", "Maintenance at 8"));
    }

    [Fact]
    public async Task MessageOfTheDayConfirmedBeforeIsNotShownAfterARestart()
    {
        var logic = SignIn();
        await logic.ConsumeAsync(MotdConsumable.GetFullScreen("ctl.example", "Maintenance at 8"));
        await _actionCenter.ConfirmMessageOfTheDayAsync(Assert.Single(Pending()).Id, true);

        StartClient();
        await SignIn().ConsumeAsync(new List<IConsumable> { MotdConsumable.GetFullScreen("ctl.example", "Maintenance at 8") });
        Assert.Empty(Pending());
    }

    [Fact]
    public async Task MessageOfTheDayConfirmedWithoutHideOrChangedComesBack()
    {
        var logic = SignIn();
        await logic.ConsumeAsync(MotdConsumable.GetFullScreen("ctl.example", "First"));
        await _actionCenter.ConfirmMessageOfTheDayAsync("message-of-the-day", false);
        await logic.DisposeAsync();

        logic = SignIn();
        await logic.ConsumeAsync(MotdConsumable.GetFullScreen("ctl.example", "First"));
        await _actionCenter.ConfirmMessageOfTheDayAsync(Assert.Single(Pending()).Id, true);
        await logic.DisposeAsync();

        logic = SignIn();
        await logic.ConsumeAsync(MotdConsumable.GetFullScreen("ctl.example", "Second"));
        Assert.Equal("Second", Assert.Single(Pending()).Message);
    }

    [Fact]
    public async Task PasswordExpiryWarningStaysUntilAcknowledged()
    {
        var logic = SignIn();
        var expires = new DateTime(2030, 1, 2, 0, 0, 0, DateTimeKind.Utc);
        await logic.ConsumeAsync(new List<IConsumable> { new PasswordWarningConsumable("Your password expires soon", expires) });
        var warning = Assert.IsType<PasswordExpirationAction>(Assert.Single(Pending()));
        Assert.Equal(expires, warning.Expires);

        await _actionCenter.DeactivateActionAsync(warning.Id);
        await logic.ProcessAsync();
        Assert.Single(Pending());

        await warning.SubmitAsync();
        await logic.ProcessAsync();
        Assert.Empty(Pending());
    }

    [Fact]
    public async Task ProfileConfigurationPromptAppliesTheConfigurationWhenAccepted()
    {
        var logic = SignIn();
        var applied = 0;
        await logic.ConsumeAsync(new ProfileConfigurationUpdateConsumable(async () => { await Task.Delay(50); applied++; }));
        var prompt = Assert.IsType<ProfileConfigurationUpdateAction>(Assert.Single(Pending()));
        Assert.Equal(0, applied);

        await prompt.SubmitAsync();
        Assert.True(prompt.Processing);
        await TicksAsync(logic, () => Pending().Count == 0);
        Assert.Empty(Pending());
        Assert.Equal(1, applied);
    }

    [Fact]
    public async Task ProfileConfigurationWithdrawnBeforeTheTickIsNotAppliedAndANewOneIsPromptedAgain()
    {
        var logic = SignIn();
        var applied = new List<string>();
        await logic.ConsumeAsync(new ProfileConfigurationUpdateConsumable(() => { applied.Add("first"); return Task.CompletedTask; }));
        // The user accepts, but the administrator withdraws the update before the session's tick.
        await Assert.Single(Pending()).SubmitAsync();
        await logic.RemoveRequestsAsync(typeof(ProfileConfigurationUpdateAction));
        await logic.ProcessAsync();
        Assert.Empty(applied);
        Assert.Empty(Pending());

        await logic.ConsumeAsync(new ProfileConfigurationUpdateConsumable(() => { applied.Add("second"); return Task.CompletedTask; }));
        await Assert.Single(Pending()).SubmitAsync();
        await TicksAsync(logic, () => Pending().Count == 0);
        Assert.Equal(["second"], applied);
    }

    [Fact]
    public async Task LaunchingALinkTheClientCannotOpenShowsTheUnsupportedShortcutNotice()
    {
        var logic = SignIn();
        // As SessionLogic binds it: a link the client could not open becomes a notice.
        _actionCenter.OnAppShortcutLaunchedAsync += (uri, source, succeeded) =>
            succeeded ? Task.CompletedTask : logic.ConsumeAsync(new UnsupportedShortcutConsumable(source));

        await _actionCenter.LaunchAsync("rdp://files.internal", "File server");
        var notice = Assert.IsType<UnsupportedShortcutAction>(Assert.Single(Pending()));
        Assert.Equal("File server", notice.Source);

        await _actionCenter.DeactivateActionAsync(notice.Id);
        Assert.Empty(Pending());
    }

    [Fact]
    public async Task UiAnswersRespondBackCancelActivateAndDeactivate()
    {
        var logic = SignIn();
        await logic.ConsumeAsync(new RemedyDisplayMessage("Read me", "note", null));
        await logic.ConsumeAsync(new PasswordWarningConsumable("Expires", DateTime.UtcNow));
        var note = (DisplayMessageAction)_actionCenter.GetUserActionFromId("note");
        var warning = _actionCenter.GetUserActionFromId("password-expiration");

        // back: the error goes, the prompt stays
        warning.ErrorMessage = new ErrorMessage("bad", 7);
        warning.RemoveErrorMessage();
        Assert.Null(warning.ErrorMessage);

        // activate and deactivate reach the prompt's handlers; a not-supported prompt leaves on deactivate
        var events = new List<string>();
        note.OnActivateAsync += () => { events.Add("activate"); return Task.CompletedTask; };
        note.OnDeactivateAsync += () => { events.Add("deactivate"); return Task.CompletedTask; };
        await _actionCenter.ActivateActionAsync("note");
        await _actionCenter.DeactivateActionAsync("note");
        Assert.Equal(["activate", "deactivate"], events);
        Assert.Equal(2, Pending().Count);
        warning.NotSupported = true;
        await _actionCenter.DeactivateActionAsync("password-expiration");
        Assert.Same(note, Assert.Single(Pending()));

        // respond: handled on the session's next tick
        await note.SubmitAsync();
        Assert.True(note.Processing);
        await logic.ProcessAsync();
        Assert.Empty(Pending());
        Assert.Equal(ActionState.Done, note.State);

        // cancel
        await logic.ConsumeAsync(new RemedyDisplayMessage("Again", "note2", null));
        await _actionCenter.GetUserActionFromId("note2").CancelAsync();
        Assert.Empty(Pending());
    }

    [Fact]
    public async Task AnsweringOnePromptOfAGroupRemovesTheGroup()
    {
        var logic = SignIn();
        await logic.ConsumeAsync(new RemedyDisplayMessage("Either this", "a", "group-1"));
        await logic.ConsumeAsync(new RemedyDisplayMessage("or that", "b", "group-1"));
        await logic.ConsumeAsync(new RemedyDisplayMessage("Unrelated", "c", "group-2"));
        Assert.Equal(3, Pending().Count);

        await _actionCenter.GetUserActionFromId("a").SubmitAsync();
        await logic.ProcessAsync();
        Assert.Equal("c", Assert.Single(Pending()).Id);
    }
}
