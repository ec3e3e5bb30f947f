/*
 * Runs the whole client against the tests' controller server and VPN driver service and checks a
 * signed-in, connected session: the sites it shows, sign-outs on a driver error or on network or
 * user idleness, a gateway's request for logs, suspend and resume, gateway remedies through each
 * provider kind, token revocation and renewal, a CA rollover and failover inside a profile group.
 * xUnit builds a new instance for each test, so InitializeAsync starts a fresh controller, driver
 * and client and leaves the user Connected, and DisposeAsync tears them down. The tests watch the
 * UI models the client pushes and the control-channel messages the driver session records.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.FIDO2;
using Shared.Host;
using Shared.Service;
using Stubs.Controller;
using VpnDriverService;
using Program = Shared.Host.Program;

namespace Shared.Tests;

/// <summary>
/// Issue 9 from the start: Program signs alice in through the UI's calls against the stand-in
/// controller and connects through the stand-in VPN driver service, both on free ports.
/// </summary>
public sealed class ConnectedSessionTests : IAsyncLifetime
{
    /// <summary>
    /// Bounds every polling wait and the client's exit during cleanup.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    private readonly string _settings = Directory.CreateTempSubdirectory("connected-session-test-").FullName;
    private readonly DriverService _driver = new();
    private ControllerData _data;
    private ControllerServer _controller;
    private RunningClient _client;
    private StartTests.Ui _ui;

    public async Task InitializeAsync()
    {
        // The controller keeps using this data object, which is why tests change users and profile
        // settings on it after the start; the 15-minute limit is the 900 seconds the idle tests
        // step around.
        var data = _data = ControllerData.Load(Path.Combine(AppContext.BaseDirectory, "controller-data.json"));
        data.InactivityTimeoutMinutes = 15;
        data.NetworkInactivityTimeoutEnabled = true;
        data.ClientSettings = new JsonObject { ["listEntitlements"] = "Hidden", ["keepMeSignedIn"] = "Show" };
        data.HelpUrl = "https://help.example/";
        _controller = await ControllerServer.StartAsync(data);
        // The driver's free port goes into settings.json before the client starts, which is how
        // the client finds the driver.
        File.WriteAllText(Path.Combine(_settings, "settings.json"), JsonSerializer.Serialize(new { VpnDriverPort = _driver.Start(0) }));
        _client = Program.Start(new[] { "--settings", _settings });
        _ui = await StartTests.Ui.ConnectAsync(_client.UiPort);
        // With autoLogin off the sign-in happens only through these calls, each waiting for the
        // model that shows the previous step took effect.
        await _ui.CallAsync("ready", new { autoLogin = false });
        await _ui.CallAsync("setMimeUrl", new { url = _controller.Link("local") });
        await _ui.ModelAsync(m => m.GetProperty("actions").EnumerateArray().Any(a => a.GetProperty("type").GetString() == "loginCredentials"));
        await _ui.CallAsync("loginCredentials", new { username = "alice", password = "alice-password", rememberMe = true });
        // Every test starts from a Connected session.
        await _ui.ModelAsync(m => m.GetProperty("connectionStatus").GetString() == "Connected");
    }

    public async Task DisposeAsync()
    {
        // Errors in shutting the client down are swallowed so the driver, the controller and the
        // settings folder are still released.
        try { await _ui.ShutdownAsync(); await _client.Completion.WaitAsync(Wait); } catch (Exception) { }
        await _ui.DisposeAsync();
        _driver.Dispose();
        await _controller.DisposeAsync();
        try { Directory.Delete(_settings, true); } catch (IOException) { }
    }

    private List<string> Received()
    {
        // Single requires exactly one driver session; the copy is taken under the list's lock
        // because the driver appends entries, each as method and site such as login Lab, while
        // messages arrive.
        var session = _driver.Sessions.Single();
        lock (session.Received) return session.Received.ToList();
    }

    private static async Task UntilAsync(Func<bool> done)
    {
        // Polls every 50 ms until done or Wait has passed, then asserts once more so a timeout
        // fails the test.
        for (var until = DateTime.UtcNow + Wait; !done() && DateTime.UtcNow < until;) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task SignInConnectsAndShowsTheSitesOfTheTokens()
    {
        // Waits for both sites; their names, descriptions and single entitlement each come from
        // controller-data.json.
        var model = await _ui.ModelAsync(m => m.GetProperty("session").GetProperty("sites").GetArrayLength() == 2);
        var sites = model.GetProperty("session").GetProperty("sites").EnumerateArray().ToList();
        Assert.Equal(["Head office", "Lab"], sites.Select(s => s.GetProperty("Name").GetString()));
        Assert.Equal("Servers of the head office", sites[0].GetProperty("Description").GetString());
        Assert.Equal("Hidden", model.GetProperty("clientSettings").GetProperty("listEntitlements").GetString());
        Assert.Equal("Show", model.GetProperty("clientSettings").GetProperty("keepMeSignedIn").GetString());
        Assert.Equal("https://help.example/", model.GetProperty("helpUrl").GetString());
        Assert.All(sites, s => Assert.Equal(1, s.GetProperty("EntitlementCount").GetInt32()));
        // One deploy of both sites and one login per gateway are expected; setLogLevel Debug is
        // left out, and the rest is sorted because the two logins may arrive in either order.
        Assert.Equal(["deploy Head office,Lab", "login Head office", "login Lab"], Received().Where(r => r != "setLogLevel Debug").Order());
    }

    [Fact]
    public async Task AUiThatConnectsAfterTheSignInIsToldOfTheSessionsWebStatus()
    {
        // The first UI disconnects and a new one connects to the same running client a second
        // later; it must still learn the portal banner state of the session already signed in.
        await _ui.DisposeAsync();
        await Task.Delay(1000);
        _ui = await StartTests.Ui.ConnectAsync(_client.UiPort);
        await _ui.CallAsync("ready", new { autoLogin = false });
        await _ui.CallAsync("portalIntroductionShown");
        await _ui.ModelAsync(m => m.GetProperty("session").GetProperty("portalBannerShown").GetBoolean());
    }

    [Fact]
    public async Task ADriverErrorSignsOutAndKeepsTheCredentials()
    {
        // An error from the driver itself rather than from a gateway: the client must return to
        // Login with the message, undeploy the sites and keep the remembered credentials in
        // secure-storage.json.
        _driver.Notify("error", new JsonObject { ["code"] = 0, ["message"] = "tunnel device lost" });
        await _ui.ModelAsync(m => m.GetProperty("view").GetString() == "Login" && m.ToString().Contains("tunnel device lost"));
        await UntilAsync(() => Received().Contains("undeploy"));
        using var storage = JsonDocument.Parse(File.ReadAllText(Path.Combine(_settings, "secure-storage.json")));
        Assert.NotEmpty(storage.RootElement.GetProperty("Credentials").EnumerateObject());

        // The sign-out message is shown once, at this login: the next prompt (a wrong password) no longer has it.
        var seen = _ui.Models().Length;
        // A wrong password yields a new prompt; only the models after seen are checked, so the
        // earlier sign-out message does not count.
        await _ui.CallAsync("loginCredentials", new { username = "alice", password = "wrong", rememberMe = true });
        await UntilAsync(() => _ui.Models().Skip(seen).Any(m => m.ToString().Contains("Authentication failed")));
        Assert.DoesNotContain(_ui.Models().Skip(seen), m => m.ToString().Contains("tunnel device lost"));
    }

    [Fact]
    public async Task NetworkIdleJustUnderTheLimitStaysAndJustOverSignsOut()
    {
        // The idle clock runs on between two reports, so "under" leaves the second of waiting below.
        _driver.Notify("networkIdleStatus", new JsonObject { ["secondsIdle"] = 15 * 60 - 3 });
        // 15 * 60 - 3 is 897; after the second of waiting the clock is near 898, still under 900,
        // so nothing may be undeployed.
        await Task.Delay(1000);
        Assert.DoesNotContain("undeploy", Received());

        // 901 seconds is over the limit as reported, so the sign-out message and the undeploy must
        // follow.
        _driver.Notify("networkIdleStatus", new JsonObject { ["secondsIdle"] = 15 * 60 + 1 });
        await _ui.ModelAsync(m => m.ToString().Contains("signed out because the device was idle"));
        await UntilAsync(() => Received().Contains("undeploy"));
    }

    [Fact]
    public async Task AGatewayAsksForTheLogsAndTheyReachTheController()
    {
        // The driver sends the client a gateway request over the head office's control channel and
        // waits up to 60 seconds for the message carrying its gw- id; that whole message comes
        // back, so the test checks for a result and no error.
        var answer = await _driver.CallAsync("Head office", "send-logs", new JsonObject { ["id"] = "req-1", ["hostname"] = "gateway-1" });
        Assert.Null(answer?["error"]);
        Assert.True(answer.AsObject().ContainsKey("result"));
        // Answering the request left exactly one log package on the controller, whose application
        // log must hold the client's own log lines.
        using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(_controller.LogPackages.Single()));
        Assert.Contains("listening for the UI", StartTests.ApplicationLog(zip));
    }

    [Fact]
    public async Task SuspendTakesTheSitesDownAndResumeBringsThemBack()
    {
        // Suspend must undeploy; resume must deploy again, making two deploys with the one from
        // the sign-in, and log in at Lab a second time.
        await _ui.CallAsync("suspend");
        await UntilAsync(() => Received().Contains("undeploy"));
        await _ui.CallAsync("resume");
        await UntilAsync(() => Received().Count(r => r.StartsWith("deploy")) == 2);
        await UntilAsync(() => Received().Count(r => r == "login Lab") == 2);

        // Signed out, a suspend and a resume leave the sign-in as it is.
        var seen = _ui.Models().Length;
        // Signed out without clearing credentials, the view returns to Login; suspend and resume
        // must then both succeed, and the at least two models that follow must keep Login with
        // suspended false.
        await _ui.CallAsync("logout", new { clearCredentials = false });
        await UntilAsync(() => _ui.Models().Skip(seen).Any(m => m.GetProperty("view").GetString() == "Login"));
        seen = _ui.Models().Length;
        StartTests.AssertSuccess(await _ui.CallAsync("suspend"));
        StartTests.AssertSuccess(await _ui.CallAsync("resume"));
        await UntilAsync(() => _ui.Models().Length > seen + 1);
        Assert.All(_ui.Models().Skip(seen), m => Assert.Equal("Login False", $"{m.GetProperty("view")} {m.GetProperty("session").GetProperty("suspended")}"));
    }

    /// <summary>The payload of the claims token (or device claims token) the gateway of the head office holds.</summary>
    private string GatewayClaims(bool device = false)
    {
        // Uses the latest driver session, since a new sign-in may open another; the payload is
        // decoded by hand from base64url and padded to a multiple of four, so 10 characters become
        // 12 with two equal signs.
        var gateway = _driver.Sessions.Last().GetGateway("Head office");
        var part = (device ? gateway.DeviceClaimsToken : gateway.ClaimsToken).Split('.')[1].Replace('-', '+').Replace('_', '/');
        return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(part.PadRight((part.Length + 3) / 4 * 4, '=')));
    }

    /// <summary>
    /// Pushes a gateway notification asking for a remedy, with the suffix as the action id, and
    /// waits for the UI to list that action; once it is answered, the suffix shows up in a token
    /// the client sends to the gateway, which the tests find through GatewayClaims.
    /// </summary>
    private async Task<string> RemedyAsync(string method, string claimSuffix)
    {
        _driver.Push("Head office", method, new JsonObject
        {
            ["message"] = "Confirm it is you", ["actionIdentifier"] = claimSuffix, ["claimSuffix"] = claimSuffix,
            ["providerId"] = _data.IdentityProviders[0].Id.ToString(), ["displayName"] = "Check"
        });
        await _ui.ModelAsync(m => m.ToString().Contains($"\"id\":\"{claimSuffix}\""));
        return claimSuffix;
    }

    [Fact]
    public async Task GatewayRemediesReachTheUiAndTheirAnswersGoBack()
    {
        // The controller data changes before each remedy so the controller asks for that second
        // factor.
        var alice = _data.Users.Single(u => u.Username == "alice");
        alice.SecondFactor = "push";
        var id = await RemedyAsync("otp-authentication", "push1");
        await _ui.CallAsync("activateUserAction", new { id });
        var approved = false;
        // ApprovePush is called on each poll, and |= keeps approved true once one call has
        // succeeded.
        await UntilAsync(() => approved |= _controller.ApprovePush("alice"));
        await UntilAsync(() => GatewayClaims().Contains("push1"));


        alice.SecondFactor = "otp";
        alice.OtpSecret = "JBFHX9CSUMMI2IFV";
        id = await RemedyAsync("otp-authentication", "otp1");
        // The code is the current TOTP for the secret set on the user just above.
        await _ui.CallAsync("respondOtp", new { id, value = SignInTests.Totp(alice.OtpSecret) });
        await UntilAsync(() => GatewayClaims().Contains("otp1"));

        id = await RemedyAsync("password-authentication", "pw1");
        await _ui.CallAsync("respondPassword", new { id, value = "alice-password" });
        await UntilAsync(() => GatewayClaims().Contains("pw1"));

        // The reason ends up in the device claims token, not the claims token.
        id = await RemedyAsync("reason", "why");
        await _ui.CallAsync("respondReason", new { id, value = "Month-end close" });
        await UntilAsync(() => GatewayClaims(true).Contains("Month-end close"));
    }

    [Fact]
    public async Task AFido2OtpRemedyRegistersTheSecurityKeyWithItsPin()
    {
        _data.Users.Single(u => u.Username == "alice").SecondFactor = "fido2";
        // The PIN is a static setting of the software authenticator, so the finally clears it for
        // the tests that run after this one.
        Fido2Wrapper.SoftwareAuthenticatorPin = "4321";
        try
        {
            var id = await RemedyAsync("otp-authentication", "key1");
            await _ui.CallAsync("activateUserAction", new { id });
            // The UI must first ask for the key's PIN; respondOtp then carries it.
            await _ui.ModelAsync(m => m.GetProperty("actions").EnumerateArray().Any(a => a.ToString().Contains($"\"id\":\"{id}\"") && a.ToString().Contains("\"fido2PinRequired\":true")));
            await _ui.CallAsync("respondOtp", new { id, fido2Pin = "4321" });
            await UntilAsync(() => GatewayClaims().Contains("key1"));
        }
        finally
        {
            Fido2Wrapper.SoftwareAuthenticatorPin = null;
        }
    }

    /// <summary>Signs alice out (credentials cleared) and the user in again through a new profile of the provider.</summary>
    private async Task SignInAgainAsync(string provider, Func<Task> signIn)
    {
        // Clears the credentials so the next sign-in goes through the given provider; n marks
        // where the new models start, so an earlier Connected model does not count.
        await _ui.CallAsync("logout", new { clearCredentials = true });
        await UntilAsync(() => _ui.Models().Last().GetProperty("view").GetString() == "Login");
        await _ui.CallAsync("setMimeUrl", new { url = _controller.Link(provider) });
        var n = _ui.Models().Length;
        await signIn();
        await UntilAsync(() => _ui.Models().Skip(n).Any(m => m.GetProperty("connectionStatus").GetString() == "Connected"));
    }

    private async Task<string> PasswordRemedyAsync(string provider, string claimSuffix)
    {
        // Like RemedyAsync but with the named provider's id and no display name; the returned
        // action type tells which kind of password prompt the UI shows for that provider.
        _driver.Push("Head office", "password-authentication", new JsonObject
        {
            ["message"] = "Confirm it is you", ["actionIdentifier"] = claimSuffix, ["claimSuffix"] = claimSuffix,
            ["providerId"] = _data.IdentityProviders.Single(p => p.Name == provider).Id.ToString()
        });
        var model = await _ui.ModelAsync(m => m.ToString().Contains($"\"id\":\"{claimSuffix}\""));
        return model.GetProperty("actions").EnumerateArray().Single(a => a.GetProperty("id").GetString() == claimSuffix).GetProperty("type").GetString();
    }

    [Fact]
    public async Task EnterPasswordRemediesOfCertificateAndExternalProvidersUseTheirOwnSignIn()
    {
        // The certificate sign-in: the UI preselects a certificate, the first attempt with its
        // thumbprint brings up a PIN prompt, and the second attempt carries the PIN.
        SignInTests.WriteCarolCertificate(_settings);
        await SignInAgainAsync("certificates", async () =>
        {
            var action = await _ui.ModelAsync(m => m.GetProperty("actions").EnumerateArray().Any(a => a.TryGetProperty("selectedCertificate", out var c) && c.ValueKind == JsonValueKind.String));
            var thumbprint = action.GetProperty("actions")[0].GetProperty("selectedCertificate").GetString();
            await _ui.CallAsync("loginCertificate", new { certificateThumbprint = thumbprint });
            await _ui.ModelAsync(m => m.GetProperty("actions").EnumerateArray().Any(a => a.TryGetProperty("showPinUi", out var p) && p.GetBoolean()));
            await _ui.CallAsync("loginCertificate", new { certificateThumbprint = thumbprint, pin = "1234" });
        });
        // For the certificate provider the password remedy is a PIN prompt, answered with
        // respondPin.
        Assert.Equal("enterPasswordCertificatePin", await PasswordRemedyAsync("certificates", "pin1"));
        await _ui.CallAsync("respondPin", new { id = "pin1", value = "1234" });
        await UntilAsync(() => GatewayClaims().Contains("pin1"));

        // Counts the sign-in links before loginExternal, so BrowserSignInAsync waits for the link
        // this call opens.
        async Task ExternalSignInAsync(string provider, string username) => await SignInAgainAsync(provider, async () =>
        {
            await _ui.ModelAsync(m => m.GetProperty("actions").ToString().Contains($"\"provider\":\"{provider}\""));
            var link = _ui.SamlLinks.Count;
            await _ui.CallAsync("loginExternal", new { });
            await BrowserSignInAsync(link, username);
        });
        await ExternalSignInAsync("sso", "sara");
        Assert.Equal("enterPasswordExternal", await PasswordRemedyAsync("sso", "saml1"));
        await _ui.CallAsync("respondUserAction", new { id = "saml1" });
        // An answer that brings no token is an internal error, and the prompt asks again.
        await UntilAsync(() => _ui.SamlLinks.Count > 1);
        // Calls the callback of the second link with its state only, carrying no sign-in answer.
        var query = System.Web.HttpUtility.ParseQueryString(new Uri(_ui.SamlLinks[1]).Query);
        (await SignInTests.Browser.GetAsync($"{query["callback"]}?state={query["state"]}")).EnsureSuccessStatusCode();
        await _ui.ModelAsync(m => m.GetProperty("actions").ToString().Contains(DisplayMessages.InternalError));
        await _ui.CallAsync("respondUserAction", new { id = "saml1" });
        // Asked again, the prompt opens a third link, which the browser now completes.
        await BrowserSignInAsync(2, "sara");
        await UntilAsync(() => GatewayClaims().Contains("saml1"));

        await ExternalSignInAsync("openid", "olivia");
        Assert.Equal("enterPasswordExternal", await PasswordRemedyAsync("openid", "oidc1"));
        // For the OIDC provider no browser step is driven here before the claims change.
        await _ui.CallAsync("respondUserAction", new { id = "oidc1" });
        await UntilAsync(() => GatewayClaims().Contains("oidc1"));

        // The gateway revokes the claims token: the OIDC user renews it, here with the refresh token and no browser.
        var jti = JsonDocument.Parse(GatewayClaims()).RootElement.GetProperty("jti").GetString();
        // Once the UI offers the renew action and it is answered, the payload of the token the
        // gateway holds must no longer contain the old jti.
        _driver.Push("Head office", "token-revocation", new JsonObject { ["id"] = jti, ["reason"] = "policy", ["timeLeft"] = 0 });
        await _ui.ModelAsync(m => m.ToString().Contains($"\"id\":\"{ProviderHandler.RenewActionId}\""));
        await _ui.CallAsync("respondUserAction", new { id = ProviderHandler.RenewActionId });
        await UntilAsync(() => !GatewayClaims().Contains(jti));
    }

    /// <summary>The browser's part: the stand-in's sign-in page, then its answer (a SAML form or an OIDC redirect) to the client's callback.</summary>
    private async Task BrowserSignInAsync(int link, string username)
    {
        // link is the index of the link to open, so this waits until the client has published it.
        await UntilAsync(() => _ui.SamlLinks.Count > link);
        var answer = await SignInTests.SignInPageAsync(_ui.SamlLinks[link], username, username + "-password");
        // A redirect is the OIDC answer and is followed to the callback; otherwise the page is a
        // SAML form, whose field names, values and action are read from the HTML, decoded and
        // posted to the callback.
        if (answer.StatusCode == HttpStatusCode.Redirect)
        {
            (await SignInTests.Browser.GetAsync(answer.Headers.Location)).EnsureSuccessStatusCode();
            return;
        }
        var page = await answer.Content.ReadAsStringAsync();
        var fields = Regex.Matches(page, "name=\"([^\"]+)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        var callback = WebUtility.HtmlDecode(Regex.Match(page, "action=\"([^\"]+)\"").Groups[1].Value);
        (await SignInTests.Browser.PostAsync(callback, new FormUrlEncodedContent(fields))).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task AClaimsTokenUpdateAnswered412AsksForTheSecondFactorAndRenews()
    {
        // The second factor becomes OTP; revoking the claims token must bring up the mfa-renewal
        // prompt, and after the code the new tokens must reach the gateways, including
        // update-tokens at Lab.
        var alice = _data.Users.Single(u => u.Username == "alice");
        alice.SecondFactor = "otp";
        alice.OtpSecret = "JBFHX9CSUMMI2IFV";
        var jti = JsonDocument.Parse(GatewayClaims()).RootElement.GetProperty("jti").GetString();
        _driver.Push("Head office", "token-revocation", new JsonObject { ["id"] = jti, ["reason"] = "policy", ["timeLeft"] = 0 });
        await _ui.ModelAsync(m => m.ToString().Contains("\"id\":\"mfa-renewal\""));
        await _ui.CallAsync("respondOtp", new { id = "mfa-renewal", value = SignInTests.Totp(alice.OtpSecret) });
        await UntilAsync(() => !GatewayClaims().Contains(jti));
        Assert.Contains("update-tokens Lab", Received());
    }

    [Fact]
    public async Task AfterACaRolloverARevokedClaimsTokenIsUpdatedThroughTheNextCa()
    {
        // First waits until the client has stored the controller's next CA for this host; only
        // then is the rollover made, after which the revoked token must still be updated at both
        // gateways and the session end Connected with claimsTokenExpired false.
        await UntilAsync(() => new JsonSecureStorage(_settings).FetchNextCaCertificate("127.0.0.1") == _controller.NextCaCertificate);
        Assert.True(_controller.RollOver());
        var jti = JsonDocument.Parse(GatewayClaims()).RootElement.GetProperty("jti").GetString();
        _driver.Push("Head office", "token-revocation", new JsonObject { ["id"] = jti, ["reason"] = "policy", ["timeLeft"] = 0 });
        await UntilAsync(() => !GatewayClaims().Contains(jti) && Received().Contains("update-tokens Lab"));
        await UntilAsync(() => _ui.Models().Last() is var m && m.GetProperty("connectionStatus").GetString() == "Connected" &&
                               !m.GetProperty("session").GetProperty("claimsTokenExpired").GetBoolean());
    }

    [Fact]
    public async Task AnUnreachableControllerOfAProfileGroupFailsOverToTheOtherProfile()
    {
        // The administrator's group: this controller on 127.0.0.1 and a second one on localhost (its CA is kept by host).
        await using var second = await ControllerServer.StartAsync(ControllerData.Load(Path.Combine(AppContext.BaseDirectory, "controller-data.json")));
        // Both profiles carry the same group; DeepClone is needed because a JsonNode can have only
        // one parent.
        var group = new JsonObject { ["groupId"] = Guid.NewGuid().ToString(), ["groupName"] = "Office group", ["weight"] = 1 };
        JsonObject Profile(string host, ControllerServer c) => new()
        {
            ["name"] = host, ["controllerUrl"] = $"https://{host}:{c.Port}", ["identityProviderName"] = "local",
            ["caFingerprint"] = c.CaFingerprint, ["grouping"] = group.DeepClone()
        };
        // The profile settings go into the controller data, and the logout and sign-in that follow
        // let the client receive them.
        _data.ProfileSettings = new JsonObject { ["controlledByAdmin"] = true, ["force"] = true, ["profiles"] = new JsonArray(Profile("127.0.0.1", _controller), Profile("localhost", second)) };
        await _ui.CallAsync("logout");
        await SignInAgainAsync();
        // Picks the profile entry that lists both profiles of the group and selects it.
        bool Grouped(JsonElement p) => p.GetProperty("profilesInGroup") is { ValueKind: JsonValueKind.Array } g && g.GetArrayLength() == 2;
        var model = await _ui.ModelAsync(m => m.GetProperty("setup").GetProperty("profiles").EnumerateArray().Any(Grouped));
        await _ui.CallAsync("setProfile", new { profile = model.GetProperty("setup").GetProperty("profiles").EnumerateArray().First(Grouped).GetProperty("id").GetString() });
        // Waits for the credential prompt and signs in without rememberMe; calls without arguments
        // in this test reach this local function, not the method of the same name.
        async Task SignInAgainAsync()
        {
            await UntilAsync(() => _ui.Models().Last().GetProperty("actions").ToString().Contains("loginCredentials"));
            StartTests.AssertSuccess(await _ui.CallAsync("loginCredentials", new { username = "alice", password = "alice-password" }));
        }
        JsonElement Selected() => _ui.Models().Last().GetProperty("setup").GetProperty("selectedProfile");
        string Server() => Selected().GetProperty("server").GetString();
        // Once the group is the selected profile, its server shows which controller is in use, and
        // that controller is stopped.
        await UntilAsync(() => Selected().GetProperty("name").GetString() == "Office group");
        var first = Server();
        await (first == "localhost" ? second : _controller).DisposeAsync();

        // The next sign-in must fail over to the other profile of the group and report
        // collectiveFailoverCompleted; the sign-in after that goes to the other server and must
        // connect.
        await SignInAgainAsync();
        await _ui.ModelAsync(m => m.GetProperty("setup").GetProperty("collectiveFailoverCompleted").GetBoolean());
        Assert.NotEqual(first, Server());
        await SignInAgainAsync();
        await UntilAsync(() => _ui.Models().Last().GetProperty("connectionStatus").GetString() == "Connected");
    }

    /// <summary>The host's provider with the user's idle seconds as the test sets them.</summary>
    private sealed class IdleSystem(JsonSettingsManager settings) : HostSystemInformationProvider(settings), ISystemInformationProvider
    {
        /// <summary>
        /// Set by the test as the user's idle seconds.
        /// </summary>
        public int Idle;
        /// <summary>
        /// new hides the base property; because the class names ISystemInformationProvider again,
        /// calls through that interface reach this getter, and the setter drops what it is given.
        /// </summary>
        public new int SystemIdleTime { get => Idle; set { } }
    }

    [Fact]
    public async Task UserIdleJustUnderTheLimitStaysAndJustOverSignsOutOnce()
    {
        // The start again as Program composes it, with the provider the session takes in place of the host's.
        await _ui.ShutdownAsync();
        // The client Program started is stopped first, so only the hand-composed client below
        // talks to the driver and the UI.
        await _client.Completion.WaitAsync(Wait);
        await _ui.DisposeAsync();
        var settings = new JsonSettingsManager(_settings);
        var idle = new IdleSystem(settings);
        // The hand-composed client uses the same settings folder and driver port, with IdleSystem
        // in place of the host's provider.
        var config = new AppConfiguration(settings, new JsonSecureStorage(_settings)) { SystemInformationProvider = idle };
        var factory = new LogicFactory(config, new TcpTextCommunicationFactory("127.0.0.1", settings.Data.VpnDriverPort), new NullVersionUpdateLogic(), ClientType.Win);
        var server = new TcpServiceServerCommunicationFactory("127.0.0.1", 0);
        server.Start();
        var app = new Client.App.App(factory, new LiveAppServiceListenerFactory(server, factory));
        // Replacing _client and _ui makes DisposeAsync shut this client down rather than the
        // stopped one.
        _client = new RunningClient(server.Port, Task.Run(async () => { await app.RunUntilExit(); await app.DisposeAsync(); server.Dispose(); }));
        _ui = await StartTests.Ui.ConnectAsync(server.Port);
        await _ui.CallAsync("ready", new { autoLogin = false });
        await _ui.ModelAsync(m => m.ToString().Contains("\"type\":\"loginCredentials\""));
        await _ui.CallAsync("loginCredentials", new { username = "alice", password = "alice-password", rememberMe = true });
        await _ui.ModelAsync(m => m.GetProperty("connectionStatus").GetString() == "Connected");
        // The new sign-in's session is the latest one in the driver.
        var session = _driver.Sessions.Last();

        // Exactly 900 idle seconds must not sign out and one more second must; the last wait
        // checks that a single undeploy is sent while the idle time stays over the limit.
        idle.Idle = 15 * 60;
        await Task.Delay(1500);
        Assert.DoesNotContain("undeploy", session.Received);
        idle.Idle = 15 * 60 + 1;
        await _ui.ModelAsync(m => m.GetProperty("view").GetString() == "Login" && m.ToString().Contains("signed out because the device was idle"));
        await Task.Delay(1500);
        lock (session.Received) Assert.Single(session.Received, r => r == "undeploy");
    }
}
