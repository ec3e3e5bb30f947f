/*
 * Tests profile handling against a local controller server that each test starts with its own
 * data. The UI tests start Program on a temporary settings folder and drive it over JSON-RPC
 * through StartTests.Ui. They wait for pushed models and, after shutdown, read what was persisted
 * back through JsonSecureStorage. The other tests build the library's objects directly on the same
 * folder, either a LogicFactory with its StatusProvider or a ControllerApi with its collaborators,
 * and call them without a UI. DisposeAsync stops the last controller started and deletes the
 * folder.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Cryptography;
using Shared.Host;
using Shared.Service;
using Stubs.Controller;
using CertificateProvider = Shared.Client.Logic.Provider.CertificateProvider;
using SetupType = Shared.Client.Logic.Components.Setup.Setup;

namespace Shared.Tests;

/// <summary>
/// Issue 6, profiles and the controller: each job against the stand-in controller, from the start
/// (Program and a JSON-RPC UI) where the UI reaches it, else through the library's own composition.
/// </summary>
public sealed class ProfilesTests : IAsyncDisposable
{
    /// <summary>
    /// Upper bound for a client's shutdown and for the polling loop in Composition.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets a fresh settings folder and no
    /// stored profile or certificate carries over.
    /// </summary>
    private readonly string _settings = Directory.CreateTempSubdirectory("profiles-test-").FullName;
    private ControllerServer _controller;

    public async ValueTask DisposeAsync()
    {
        if (_controller != null) await _controller.DisposeAsync();
        // A folder still held open is left behind rather than letting disposal fail the test.
        try { Directory.Delete(_settings, true); } catch (IOException) { }
    }

    /// <summary>
    /// Default controller data: API version 1, an untyped "local" provider and a saml "sso"
    /// provider, one user with a password on "local", and one site "Lab" with one gateway and one
    /// route. nextCa decides whether the controller offers a next CA; apiVersions replaces the
    /// supported versions.
    /// </summary>
    private static ControllerData Data(bool nextCa = false, List<int> apiVersions = null) => new()
    {
        NextCa = nextCa,
        ApiVersions = apiVersions ?? [1],
        IdentityProviders = [new() { Name = "local" }, new() { Name = "sso", Type = "saml" }],
        Users = [new() { Username = "alice", Password = "alice-password", Provider = "local" }],
        Sites = [new() { Name = "Lab", Gateways = [new JsonObject { ["name"] = "gw", ["host"] = "127.0.0.1:4433" }], Routes = ["10.20.0.0/16"] }]
    };

    /// <summary>
    /// Stored in _controller so DisposeAsync stops it even when an assertion fails.
    /// </summary>
    private async Task<ControllerServer> StartControllerAsync(ControllerData data = null) =>
        _controller = await ControllerServer.StartAsync(data ?? Data());

    /// <summary>
    /// Splits the link at its last slash into host part and config segment, decodes the segment as
    /// unpadded base64url JSON, lets change edit the object, then encodes it back in the same form.
    /// </summary>
    private static string ChangeLink(string link, Action<JsonObject> change)
    {
        var (host, config) = (link[..link.LastIndexOf('/')], link[(link.LastIndexOf('/') + 1)..]);
        // Base64url to standard base64: '-' becomes '+', '_' becomes '/', and padding is added up
        // to a multiple of four, e.g. a 10-character segment becomes (10 + 3) / 4 * 4 = 12
        // characters ending in "==".
        var json = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(config.Replace('-', '+').Replace('_', '/').PadRight((config.Length + 3) / 4 * 4, '='))))!.AsObject();
        change(json);
        // The reverse mapping, so the edited link keeps the unpadded base64url form the client
        // parses.
        return host + "/" + Convert.ToBase64String(Encoding.UTF8.GetBytes(json.ToJsonString())).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    // ---- the start, driven by a UI ----

    private async Task<(RunningClient Client, StartTests.Ui Ui)> StartClientAsync()
    {
        var client = Program.Start(["--settings", _settings]);
        var ui = await StartTests.Ui.ConnectAsync(client.UiPort);
        // Every UI test waits for the ready call to succeed before its first request; automatic
        // login is switched off for the call.
        Assert.True((await ui.CallAsync("ready", new { autoLogin = false })).GetProperty("success").GetBoolean());
        return (client, ui);
    }

    private static async Task StopAsync(RunningClient client, StartTests.Ui ui)
    {
        // Waiting on Completion with Wait turns a hung shutdown into a timeout; tests read storage
        // only after this returns, once the client has finished.
        await ui.ShutdownAsync();
        await client.Completion.WaitAsync(Wait);
        await ui.DisposeAsync();
    }

    private static JsonElement Setup(JsonElement model) => model.GetProperty("setup");

    private static string[] ProfileIds(JsonElement model) =>
        Setup(model).GetProperty("profiles").EnumerateArray().Select(p => p.GetProperty("id").GetString()).ToArray();

    /// <summary>
    /// Null when selectedProfile is present but not an object, e.g. JSON null; GetProperty throws
    /// if the property is missing entirely.
    /// </summary>
    private static string SelectedId(JsonElement model) =>
        Setup(model).GetProperty("selectedProfile") is { ValueKind: JsonValueKind.Object } selected ? selected.GetProperty("id").GetString() : null;

    [Fact]
    public async Task ValidateUrlReadsTheLinkAndNamesAnExistingProfile()
    {
        var controller = await StartControllerAsync();
        var (client, ui) = await StartClientAsync();
        var link = controller.Link("local", "Office");

        // A complete link validates to true.
        Assert.True((await ui.CallAsync("validateUrl", new { url = link })).GetProperty("result").GetBoolean());
        // Host and port without a config segment fail validation with LoginValidationFailed.
        var noConfig = await ui.CallAsync("validateUrl", new { url = $"127.0.0.1:{controller.Port}" });
        Assert.Equal(DisplayMessages.LoginValidationFailed, noConfig.GetProperty("message").GetString());
        // The same link without caFingerprint gives UnsupportedUrl, so the fingerprint is
        // required.
        var noFingerprint = await ui.CallAsync("validateUrl", new { url = ChangeLink(link, c => c.Remove("caFingerprint")) });
        Assert.Equal(DisplayMessages.UnsupportedUrl, noFingerprint.GetProperty("message").GetString());

        Assert.True((await ui.CallAsync("setMimeUrl", new { url = link, autoLogin = false })).GetProperty("success").GetBoolean());
        // Once the link is stored as a profile, validating it again, even without the scheme,
        // returns that profile as the result instead of true.
        var existing = await ui.CallAsync("validateUrl", new { url = link.Replace("https://", "") });
        Assert.Equal("Office", existing.GetProperty("result").GetProperty("name").GetString());
        await StopAsync(client, ui);
    }

    [Fact]
    public async Task SetMimeUrlAddsTheProfileWithTheControllersCaAndSelectsIt()
    {
        var controller = await StartControllerAsync();
        var (client, ui) = await StartClientAsync();

        var added = await ui.CallAsync("setMimeUrl", new { url = controller.Link("local", "Office"), autoLogin = false });
        Assert.True(added.GetProperty("success").GetBoolean(), added.ToString());
        var id = added.GetProperty("result").GetProperty("id").GetString();
        Assert.Equal("local", added.GetProperty("result").GetProperty("identityProvider").GetString());
        // ModelAsync waits for a pushed model that matches, so this passes only once the new
        // profile is both listed and selected.
        var model = await ui.ModelAsync(m => SelectedId(m) == id && ProfileIds(m).Contains(id));
        Assert.Equal(controller.CaFingerprint, Setup(model).GetProperty("currentCollective").GetString());
        await StopAsync(client, ui);

        var storage = new JsonSecureStorage(_settings);
        Assert.Equal(controller.CaCertificate, storage.FetchCaCertificate("127.0.0.1", false));
        var profile = Profile.CreateFromJson(storage.LoadProfile(id));
        Assert.IsType<CredentialProvider>(profile.IdentityProvider);
        Assert.Equal(controller.CaFingerprint, profile.CaFingerprint);
    }

    [Fact]
    public async Task LinkWhoseFingerprintDoesNotMatchTheControllersCaIsRefused()
    {
        var controller = await StartControllerAsync();
        var (client, ui) = await StartClientAsync();
        // Only the fingerprint is changed, to a value that matches no CA the controller serves.
        var forged = ChangeLink(controller.Link("local"), c => c["caFingerprint"] = new string('0', 64));

        var refused = await ui.CallAsync("setMimeUrl", new { url = forged, autoLogin = false });
        Assert.False(refused.GetProperty("success").GetBoolean());
        Assert.Equal(DisplayMessages.InvalidCertificateError, refused.GetProperty("message").GetString());
        await StopAsync(client, ui);
        // A refused link leaves nothing behind: no profile id and no CA certificate for the host.
        Assert.Empty(new JsonSecureStorage(_settings).FetchProfileIds());
        Assert.Null(new JsonSecureStorage(_settings).FetchCaCertificate("127.0.0.1", false));
    }

    [Fact]
    public async Task LinkNamingAnUnknownIdentityProviderIsRefused()
    {
        var controller = await StartControllerAsync();
        var (client, ui) = await StartClientAsync();

        // "nobody" is not among the identity providers in Data.
        var refused = await ui.CallAsync("setMimeUrl", new { url = controller.Link("nobody"), autoLogin = false });
        Assert.Equal(DisplayMessages.InvalidIdentityProvider, refused.GetProperty("message").GetString());
        await StopAsync(client, ui);
        Assert.Empty(new JsonSecureStorage(_settings).FetchProfileIds());
    }

    [Fact]
    public async Task ControllerAnswering406IsAnIncompatibleApiVersion()
    {
        // The controller accepts only version 2, so the client's version-1 requests are answered
        // with 406.
        var controller = await StartControllerAsync(Data(apiVersions: [2]));
        var (client, ui) = await StartClientAsync();

        var refused = await ui.CallAsync("setMimeUrl", new { url = controller.Link("local"), autoLogin = false });
        Assert.Equal(DisplayMessages.ApiIncompatibleError, refused.GetProperty("message").GetString());
        await StopAsync(client, ui);

        // The same refusal one layer down: fetching the CA and initializing both throw
        // ApiVersionIncompatibleException, and the core stays uninitialized.
        var core = new ControllerCoreApi(new OverrideSrcIpProvider(), 5);
        var url = new ControllerUrl(new Uri($"https://127.0.0.1:{controller.Port}/"), null);
        Assert.Throws<Shared.Client.Logic.Exceptions.ApiVersionIncompatibleException>(() => core.GetCaCertificate(url));
        Assert.Throws<Shared.Client.Logic.Exceptions.ApiVersionIncompatibleException>(() => core.Initialize(url, controller.CaCertificate));
        Assert.False(core.IsInitialized);
    }

    [Fact]
    public async Task SwitchRemoveClearAndTheSelectedProfileSurvivesARestart()
    {
        var controller = await StartControllerAsync();
        var (client, ui) = await StartClientAsync();
        var office = (await ui.CallAsync("setMimeUrl", new { url = controller.Link("local", "Office"), autoLogin = false })).GetProperty("result");
        // Same controller and name but another provider: the name is made unique with a " (2)"
        // suffix.
        var sso = (await ui.CallAsync("setMimeUrl", new { url = controller.Link("sso", "Office"), autoLogin = false })).GetProperty("result");
        Assert.Equal("Office (2)", sso.GetProperty("name").GetString());
        var officeId = office.GetProperty("id").GetString();
        var ssoId = sso.GetProperty("id").GetString();

        // Each setMimeUrl selects its new profile, so at this point sso is selected; setProfile
        // switches the selection back to office.
        Assert.True((await ui.CallAsync("setProfile", new { profile = officeId })).GetProperty("success").GetBoolean());
        var model = await ui.ModelAsync(m => SelectedId(m) == officeId && ProfileIds(m).Length == 2);
        Assert.Equal(["Office", "Office (2)"], Setup(model).GetProperty("profiles").EnumerateArray().Select(p => p.GetProperty("name").GetString()));
        await StopAsync(client, ui);

        (client, ui) = await StartClientAsync();
        // The restart reads the same folder; the wait covers the end of loading and the selection
        // coming back from disk.
        await ui.ModelAsync(m => !Setup(m).GetProperty("loading").GetBoolean() && SelectedId(m) == officeId && ProfileIds(m).Length == 2);
        Assert.True((await ui.CallAsync("removeProfile", new { profile = ssoId })).GetProperty("success").GetBoolean());
        await ui.ModelAsync(m => ProfileIds(m).SequenceEqual([officeId]));
        Assert.True((await ui.CallAsync("clearProfiles")).GetProperty("success").GetBoolean());
        // Clearing removes every profile and leaves no selection.
        await ui.ModelAsync(m => ProfileIds(m).Length == 0 && SelectedId(m) == null);
        await StopAsync(client, ui);
        Assert.Empty(new JsonSecureStorage(_settings).FetchProfileIds());
    }

    // ---- the library's own composition (LogicFactory, StatusProvider) ----

    private sealed class Composition : IAsyncDisposable
    {
        public JsonSettingsManager Settings;
        public JsonSecureStorage Storage;
        public AppConfiguration AppConfig;
        public LogicFactory Factory;
        public BusinessLogic Logic;

        /// <summary>
        /// Builds the client's object graph without Program or UI: settings and secure storage on
        /// the folder, AppConfiguration, a LogicFactory for the Win client type with a no-op update
        /// logic, and the BusinessLogic it creates. WaitForReady is awaited first; the StartAsync
        /// task is then discarded and runs in the background until DisposeAsync.
        /// </summary>
        public static async Task<Composition> StartAsync(string folder)
        {
            var c = new Composition { Settings = new JsonSettingsManager(folder), Storage = new JsonSecureStorage(folder) };
            c.AppConfig = new AppConfiguration(c.Settings, c.Storage) { SystemInformationProvider = new HostSystemInformationProvider(c.Settings) };
            c.Factory = new LogicFactory(c.AppConfig, new TcpTextCommunicationFactory("127.0.0.1", 1), new NullVersionUpdateLogic(), ClientType.Win);
            c.Logic = c.Factory.CreateBusinessLogic(false);
            await c.Logic.WaitForReady();
            _ = c.Logic.StartAsync();
            return c;
        }

        /// <summary>
        /// Polls every 50 ms up to Wait, then asserts once more so a timeout fails as a false
        /// condition.
        /// </summary>
        public async Task UntilAsync(Func<bool> condition)
        {
            var until = DateTime.UtcNow + Wait;
            while (!condition() && DateTime.UtcNow < until) await Task.Delay(50);
            Assert.True(condition());
        }

        public ValueTask DisposeAsync() => Logic.DisposeAsync();
    }

    [Fact]
    public async Task ProfileConfigurationPushedByTheAdministratorMakesAGroupOfProfiles()
    {
        var controller = await StartControllerAsync();
        await using var c = await Composition.StartAsync(_settings);
        var status = c.Factory.StatusProvider;
        // A profile the user added before any push. It ends up listed after the pushed group, and
        // it loses its configuring collective once admin control ends.
        var own = await status.SetupLogic.CreateNewProfileAsync(controller.Link("local", "Own"));
        // CurrentCollective becomes the controller's CA fingerprint once the profile is active.
        await c.UntilAsync(() => status.SetupLogic.ListProfiles().Count() == 1 && status.CurrentCollective == controller.CaFingerprint);

        var group = new ProfileGrouping(Guid.NewGuid(), "Office group", 0);
        // Each contract names the same controller and CA, and shares the group id and name; only
        // the weight differs per profile.
        ProfileContract Contract(string name, string idp, uint weight) => new()
        {
            Name = name, ControllerUrl = $"https://127.0.0.1:{controller.Port}", IdentityProviderName = idp,
            CaFingerprint = controller.CaFingerprint, Grouping = new ProfileGrouping(group.GroupId, group.GroupName, weight)
        };
        var settings = new ProfileSettingsContract { ControlledByAdmin = true, Profiles = [Contract("Preferred", "local", 3), Contract("Fallback", "sso", 0)] };
        // The collective is identified by the controller's CA fingerprint and host.
        var collective = new ConfiguringCollectiveIdentifier(controller.CaFingerprint, "127.0.0.1");

        // The first push reports true and records the collective as admin-controlled in settings.
        // After the configuration is applied from disk, pushing the same settings again reports
        // false.
        Assert.True(status.SetupLogic.HandleProfileConfiguration(settings, collective, false));
        Assert.Contains(controller.CaFingerprint, c.Settings.ProfilesControlledByAdminCollectives);
        await status.SetupLogic.ApplyProfileConfigurationsFromDiskAsync();
        Assert.False(status.SetupLogic.HandleProfileConfiguration(settings, collective, false));

        var setup = status.AppSettings.Setup;
        // Polled because the setup's contracts follow the applied configuration asynchronously.
        await c.UntilAsync(() => setup.ProfileContracts.Count() == 2);
        var contracts = setup.ProfileContracts.ToList();
        Assert.Equal("Office group", contracts[0].Name);
        Assert.True(contracts[0].ConfiguredByAdmin);
        // Pushed profiles appear as one contract for the group, flagged as admin-configured, with
        // both weights; the user's own profile follows as its own contract.
        Assert.Equal([3u, 0u], contracts[0].ProfilesInGroup.OrderByDescending(p => p.Weight).Select(p => p.Weight));
        Assert.Equal("Own", contracts[1].Name);
        var preferred = setup.FetchAllProfiles().Single(p => p.Name == "Preferred");
        Assert.Equal(2, preferred.Priority);
        Assert.Equal(controller.CaFingerprint, preferred.ConfiguringCollective);

        // While any listed profile names a configuring collective, a user link to that controller
        // is refused with ProfilesControlledByAdmin.
        var refused = Assert.Throws<UrlException>(() => UrlFormatter.ValidateControllerUrl(controller.Link("local"),
            status.SetupLogic.ListProfiles().Select(p => p.ConfiguringCollective).Where(x => x != null), out _));
        Assert.Equal(DisplayMessages.ProfilesControlledByAdmin, refused.UserFriendlyError);

        // Pushed again with the fallback left out and forced: applied at once, the fallback removed.
        var forced = new ProfileSettingsContract { ControlledByAdmin = true, Force = true, Profiles = [Contract("Preferred", "local", 3)] };
        // forced: true makes the status provider apply the push at once; the wait expects Own and
        // Preferred as the only two profiles.
        await status.NotifyOnProfileConfigurationsUpdatedAsync(forced, collective, forced: true);
        await c.UntilAsync(() => setup.FetchAllProfiles().Count == 2 && status.SetupLogic.ListProfiles().Count() == 2);
        Assert.DoesNotContain(setup.FetchAllProfiles(), p => p.Name == "Fallback");

        // No longer controlled: the collective is handed back to the user.
        Assert.False(status.SetupLogic.HandleProfileConfiguration(new ProfileSettingsContract(), collective, false));
        Assert.Empty(c.Settings.ProfilesControlledByAdminCollectives);
        Assert.All(status.SetupLogic.ListProfiles(), p => Assert.Null(p.ConfiguringCollective));
    }

    // ---- CA rollover and the VPN certificate: the session's controller API as SessionLogicFactory joins it ----

    private (ControllerApi Api, ControllerLoginApi LoginApi, CertificateProvider Certificates, TokenProvider Tokens, JsonSecureStorage Storage, SetupType Setup)
        ComposeSessionApi()
    {
        // Builds a session's controller API on the test folder. The same TokenProvider and
        // CertificateProvider instances go to ControllerApi and ControllerLoginApi, so the tests
        // can read tokens and certificates from either one after calling the other.
        var settings = new JsonSettingsManager(_settings);
        var storage = new JsonSecureStorage(_settings);
        var appConfig = new AppConfiguration(settings, storage) { SystemInformationProvider = new HostSystemInformationProvider(settings) };
        var setup = new SetupType(settings, storage, new SessionCollection());
        var tokens = new TokenProvider();
        var certificates = new CertificateProvider(storage, tokens);
        var api = new ControllerApi(storage, appConfig.SystemInformationProvider, certificates, tokens, setup,
            appConfig.CreateDeviceClaimsHandler(setup, appConfig, ClientType.Win), new OverrideSrcIpProvider(), 5);
        return (api, new ControllerLoginApi(api, certificates, storage, tokens, false), certificates, tokens, storage, setup);
    }

    private static async Task<Profile> SignInAsync(ControllerServer controller, ControllerApi api, ControllerLoginApi loginApi, SetupType setup)
    {
        var url = new ControllerUrl(new Uri($"https://127.0.0.1:{controller.Port}/"), null);
        // Initializing against the controller with its CA fingerprint and provider "local" returns
        // the identity provider and the CA certificate. The profile is stored with that
        // certificate before credentials are set and the claims token is fetched.
        loginApi.InitializeController(url, controller.CaFingerprint, "local", null, out var provider, out var certificate, out _);
        var profile = new Profile("Office", url, controller.CaFingerprint, provider);
        setup.StoreProfile(profile, certificate);
        ((CredentialProvider)provider).Credentials = new Credentials("alice", new SecureBytes(Encoding.UTF8.GetBytes("alice-password")));
        await api.UpdateClaimsTokenAsync(provider);
        return profile;
    }

    [Fact]
    public async Task CaRollsOverToTheNextCaAndTheVpnCertificateIsSignedByIt()
    {
        var controller = await StartControllerAsync(Data(nextCa: true));
        var (api, loginApi, certificates, tokens, storage, setup) = ComposeSessionApi();
        var profile = await SignInAsync(controller, api, loginApi, setup);
        Assert.Equal("alice", tokens.ClaimsToken.Info.Username);
        // One entitlement token per site; Data has only "Lab", whose single gateway host is the
        // one asserted.
        var authorization = await api.UpdateEntitlementTokensAsync();
        Assert.Equal("127.0.0.1:4433", tokens.GetEntitlementToken("Lab").SiteInfo.Gateways.Single().Host);
        Assert.Single(authorization.Tokens);

        // The VPN certificate is stored under a name built from the controller URL and the
        // certificate subject, and the provider holds the same value.
        Assert.True(api.UpdateVpnCertificate());
        var storageName = ControllerCertificate.CreateCertificateStorageName(profile.ControllerUrl, "CN=alice,O=Stand-in Controller");
        var first = storage.FetchClientCertificate(storageName);
        Assert.Equal(first, certificates.VpnCertificate);

        // With nextCa set, the controller offers a next CA; it is stored under the host,
        // separately from the pinned CA.
        certificates.RetrieveNextCaCertificate(profile.ControllerUrl, api);
        var nextCa = storage.FetchNextCaCertificate("127.0.0.1");
        Assert.Equal(controller.NextCaCertificate, nextCa);
        // From here on the controller serves the next CA, so the CA pinned so far no longer
        // matches.
        Assert.True(controller.RollOver());

        // The next request fails the pinned CA, moves to the next CA and is retried.
        Assert.Equal("alice", api.RefreshClaimsToken().Info.Username);
        // After the retry, the next CA is the pinned CA in both the provider and storage, and the
        // next-CA slot is empty. The stored profile carries the controller's new fingerprint,
        // since CaFingerprint is read after the rollover.
        Assert.Equal(nextCa, certificates.CaCertificate);
        Assert.Equal(nextCa, storage.FetchCaCertificate("127.0.0.1", false));
        Assert.Null(storage.FetchNextCaCertificate("127.0.0.1"));
        Assert.Equal(controller.CaFingerprint, Profile.CreateFromJson(storage.LoadProfile(profile.ExtractedId)).CaFingerprint);

        // A renewal after the rollover yields a new PKCS#12 with a private key, the same subject,
        // and the next CA as issuer.
        Assert.True(api.UpdateVpnCertificate());
        var renewed = storage.FetchClientCertificate(storageName);
        Assert.NotEqual(first, renewed);
        using var pkcs12 = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(renewed), null);
        Assert.True(pkcs12.HasPrivateKey);
        Assert.Equal("CN=alice, O=Stand-in Controller", pkcs12.Subject);
        Assert.Equal(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(nextCa)).Subject, pkcs12.Issuer);
    }

    [Fact]
    public async Task WithoutANextCaNothingIsStoredAndNoMigrationHappens()
    {
        var controller = await StartControllerAsync(Data(nextCa: false));
        var (api, loginApi, certificates, _, storage, setup) = ComposeSessionApi();
        var profile = await SignInAsync(controller, api, loginApi, setup);

        // Without a next CA on the controller, nothing is stored, migration reports false, and the
        // original CA stays in use.
        certificates.RetrieveNextCaCertificate(profile.ControllerUrl, api);
        Assert.Null(storage.FetchNextCaCertificate("127.0.0.1"));
        Assert.False(api.MigrateNextCaCertificate());
        Assert.Equal(controller.CaCertificate, certificates.CaCertificate);
    }
}
