/*
 * Runs the client's sign-in flows end to end, with the test playing the UI over JSON-RPC and
 * ControllerServer answering as the controller. Each test gets its own settings folder and
 * controller. It starts the client through Program.Start, connects a Ui, and sends ready. It then
 * answers login actions from the setModel pushes the Ui collects, and checks the result through
 * SignedInAsync or the files the client writes. For SAML and OIDC, the shared Browser HttpClient
 * submits the controller's sign-in form and delivers the response to the client's local callback.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using Shared.FIDO2;
using Shared.Host;
using StreamJsonRpc;
using Stubs.Controller;
using Program = Shared.Host.Program;

namespace Shared.Tests;

/// <summary>
/// The sign-in jobs through the start (Program) as the UI drives it over JSON-RPC, against the
/// stand-in controller on a free port of 127.0.0.1, with a temporary settings folder. The
/// "browser" of SAML and OIDC is an HttpClient that fills the stand-in's sign-in pages.
/// </summary>
public sealed class SignInTests : IAsyncLifetime
{
    /// <summary>
    /// Upper bound for every RPC answer and for every poll of the collected models; going past it
    /// fails the test with a TimeoutException.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh, empty settings folder,
    /// which DisposeAsync deletes again.
    /// </summary>
    private readonly string _settings = Directory.CreateTempSubdirectory("signin-test-").FullName;
    private ControllerServer _controller;
    private RunningClient _client;
    private Ui _ui;

    /// <summary>
    /// Every test starts with the controller data unchanged; a test that needs other data calls
    /// StartControllerAsync again, which replaces this server.
    /// </summary>
    public Task InitializeAsync() => StartControllerAsync(_ => { });

    public async Task DisposeAsync()
    {
        // The client is stopped before the controller goes away, so it is not left talking to a
        // closed server; an IOException from the delete is ignored so cleanup does not fail the
        // test.
        await StopClientAsync();
        await _controller.DisposeAsync();
        try { Directory.Delete(_settings, true); } catch (IOException) { }
    }

    private async Task StartControllerAsync(Action<ControllerData> change)
    {
        // Only one controller runs at a time: the earlier one is disposed before the new one takes
        // its place.
        if (_controller != null) await _controller.DisposeAsync();
        // The data is reloaded from the file next to the test binaries on every start, so a change
        // made by one call never carries into the next.
        var data = ControllerData.Load(Path.Combine(AppContext.BaseDirectory, "controller-data.json"));
        change(data);
        _controller = await ControllerServer.StartAsync(data);
    }

    /// <summary>
    /// The UI's side: answers ping, keeps every setModel and samlLink.
    /// </summary>
    private sealed class Ui : IAsyncDisposable
    {
        /// <summary>
        /// Each Ui owns one TCP connection to the client's UI port and one JsonRpc over it.
        /// </summary>
        private readonly TcpClient _tcp = new();
        /// <summary>
        /// Filled from JsonRpc's dispatch while the test reads it; this list is also the lock for
        /// SamlLinks, and every access happens under it.
        /// </summary>
        private readonly List<JsonElement> _models = new();
        public readonly List<string> SamlLinks = new();
        private JsonRpc _rpc;

        public static async Task<Ui> ConnectAsync(int port)
        {
            var ui = new Ui();
            await ui._tcp.ConnectAsync("127.0.0.1", port);
            var stream = ui._tcp.GetStream();
            // One JSON message a line, in both directions, on the same stream.
            ui._rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()));
            ui._rpc.AddLocalRpcMethod("ping", new Func<bool>(() => true));
            // Clone detaches the element from the message's JsonDocument, so the kept model stays
            // readable after the handler returns.
            Action<JsonElement> setModel = m => { lock (ui._models) ui._models.Add(m.Clone()); };
            // With single-object deserialization, the whole params object arrives as the one
            // JsonElement argument instead of being split into named parameters.
            ui._rpc.AddLocalRpcMethod(setModel.Method, setModel.Target, new JsonRpcMethodAttribute("setModel") { UseSingleObjectParameterDeserialization = true });
            Action<JsonElement> samlLink = m => { lock (ui._models) ui.SamlLinks.Add(m.GetProperty("url").GetString()); };
            ui._rpc.AddLocalRpcMethod(samlLink.Method, samlLink.Target, new JsonRpcMethodAttribute("samlLink") { UseSingleObjectParameterDeserialization = true });
            ui._rpc.StartListening();
            return ui;
        }

        public async Task<JsonElement> CallAsync(string method, object args = null)
        {
            // Parameters go out as one named object, with an empty object when none are given. A
            // call that does not answer within Wait throws, and an answer whose success is not
            // true fails the assertion with the whole answer as its message.
            var result = await _rpc.InvokeWithParameterObjectAsync<JsonElement>(method, args ?? new { }).WaitAsync(Wait);
            Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
            return result;
        }

        /// <summary>
        /// Forgets the models so far: the next wait sees only newer ones.
        /// </summary>
        public void Clear()
        {
            lock (_models) _models.Clear();
        }

        public async Task<T> WaitAsync<T>(Func<T> read, string what)
        {
            // Polls every 50 ms until read gives a non-null value. read runs inside the lock, so
            // it sees the model list as it was at one moment and must not block.
            var until = DateTime.UtcNow + Wait;
            while (DateTime.UtcNow < until)
            {
                lock (_models)
                {
                    var value = read();
                    if (value != null) return value;
                }
                await Task.Delay(50);
            }
            // The message names what was awaited, for example "no loginCredentials action".
            throw new TimeoutException("no " + what);
        }

        /// <summary>
        /// The first kept model with a pending login action of the type that matches.
        /// </summary>
        public Task<JsonElement> LoginActionAsync(string type, Func<JsonElement, bool> match = null) => WaitAsync(() =>
            _models.SelectMany(m => m.GetProperty("actions").EnumerateArray())
                .Where(a => a.GetProperty("type").GetString() == type && (match?.Invoke(a) ?? true))
                .Select(a => (JsonElement?)a).FirstOrDefault(), $"{type} action")
            .ContinueWith(t => t.Result.Value);

        /// <summary>
        /// Signed in means the first model, in arrival order, whose view is neither Login nor
        /// Setup, whose actions list is empty, and whose session username is not null.
        /// </summary>
        public Task<string> SignedInAsync() => WaitAsync(() =>
            _models.Where(m => m.GetProperty("view").GetString() is not ("Login" or "Setup") &&
                               m.GetProperty("actions").GetArrayLength() == 0)
                .Select(m => m.GetProperty("session").GetProperty("username").GetString()).FirstOrDefault(u => u != null), "signed-in model");

        /// <summary>
        /// index counts from 0, so index 1 waits until a second link has arrived.
        /// </summary>
        public Task<string> SamlLinkAsync(int index) => WaitAsync(() => SamlLinks.Count > index ? SamlLinks[index] : null, "samlLink");

        public ValueTask DisposeAsync()
        {
            _rpc?.Dispose();
            _tcp.Dispose();
            return ValueTask.CompletedTask;
        }
    }

    private async Task StartClientAsync(bool autoLogin = false)
    {
        // The client keeps its files in this test's folder, so a later StartClientAsync in the
        // same test sees what the earlier run saved.
        _client = Program.Start(new[] { "--settings", _settings });
        _ui = await Ui.ConnectAsync(_client.UiPort);
        // autoLogin true lets the client sign in again by itself from what an earlier run stored.
        await _ui.CallAsync("ready", new { autoLogin });
    }

    private async Task StopClientAsync()
    {
        if (_client == null) return;
        // Shutdown and the wait for completion may fail when the client closes first or hangs;
        // both are ignored, because this also runs from DisposeAsync after a failed test.
        try { await _ui.CallAsync("shutdown"); } catch (Exception) { }
        try { await _client.Completion.WaitAsync(Wait); } catch (Exception) { }
        await _ui.DisposeAsync();
        // Clearing the reference makes a second stop, such as the one in DisposeAsync after a
        // restart test, return at once.
        _client = null;
    }

    private async Task AddProfileAsync(string provider)
    {
        await StartClientAsync();
        // The controller's link for a provider name (local, certificates, sso, openid) sets the
        // profile that decides which login action the client offers.
        await _ui.CallAsync("setMimeUrl", new { url = _controller.Link(provider) });
    }

    private async Task PasswordAsync(string username, string password, bool rememberMe = false)
    {
        // Waits for the client to offer the credentials action before answering it.
        await _ui.LoginActionAsync("loginCredentials");
        await _ui.CallAsync("loginCredentials", new { username, password, rememberMe });
    }

    internal static string Totp(string secret)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        // Base32 to bytes: each character carries 5 bits, so 16 characters give 16*5/8 = 10 bytes,
        // and trailing bits that do not fill a byte are dropped.
        var key = new byte[secret.Length * 5 / 8];
        for (var bit = 0; bit < key.Length * 8; bit++)
            if ((alphabet.IndexOf(secret[bit / 5]) >> (4 - bit % 5) & 1) == 1) key[bit / 8] |= (byte)(1 << (7 - bit % 8));
        // The counter is the number of 30-second steps since the Unix epoch; for example, 95 s
        // gives 3. It is reversed so its 8 bytes go out most significant first on a little-endian
        // host.
        var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        Array.Reverse(counter);
        var hash = HMACSHA1.HashData(key, counter);
        // The low 4 bits of the last byte pick an offset from 0 to 15, so the 4 bytes read end at
        // most at byte 18 of the 20-byte SHA-1.
        var o = hash[^1] & 0x0f;
        // 0x7f clears the top bit so the value is a positive 31-bit number. For example,
        // 1234567890 % 1000000 = 567890, and "D6" pads 42 to "000042".
        return (((hash[o] & 0x7f) << 24 | hash[o + 1] << 16 | hash[o + 2] << 8 | hash[o + 3]) % 1_000_000).ToString("D6");
    }

    /// <summary>
    /// Redirects are not followed, so the OIDC test can read the 302 and deliver its Location
    /// itself; one static instance serves every test.
    /// </summary>
    internal static readonly HttpClient Browser = new(new HttpClientHandler { AllowAutoRedirect = false });

    /// <summary>
    /// Fills the sign-in page of the link with the user's password and returns the answer.
    /// </summary>
    internal static async Task<HttpResponseMessage> SignInPageAsync(string link, string username, string password)
    {
        var page = await Browser.GetStringAsync(link);
        // The form's target is the first action attribute, resolved against the page link so a
        // relative path works.
        var action = new Uri(new Uri(link), Regex.Match(page, "action=\"([^\"]+)\"").Groups[1].Value);
        // Every name/value pair on the page becomes a form field, with its value HTML-decoded, so
        // hidden fields such as request state go back unchanged.
        var fields = Regex.Matches(page, "name=\"([^\"]+)\" value=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        fields["username"] = username;
        fields["password"] = password;
        return await Browser.PostAsync(action, new FormUrlEncodedContent(fields));
    }

    [Fact]
    public async Task PasswordWithRememberMeSignsInAndAgainByItselfAfterARestart()
    {
        await AddProfileAsync("local");
        await PasswordAsync("alice", "alice-password", rememberMe: true);
        // rememberMe asks the client to store the password, which the automatic sign-in after the
        // restart relies on.
        Assert.Equal("alice", await _ui.SignedInAsync());

        await StopClientAsync();
        await StartClientAsync(autoLogin: true);
        Assert.Equal("alice", await _ui.SignedInAsync());
    }

    [Fact]
    public async Task WrongPasswordLeavesTheErrorOnTheLoginAction()
    {
        await AddProfileAsync("local");
        await PasswordAsync("alice", "not-the-password");
        // The filter skips models from before the failure, whose errorMessage is not an object.
        var action = await _ui.LoginActionAsync("loginCredentials", a => a.GetProperty("errorMessage").ValueKind == JsonValueKind.Object);
        Assert.Contains("Authentication failed", action.GetProperty("errorMessage").GetProperty("message").GetString());
    }

    /// <summary>carol's self-signed certificate with the PIN 1234, as a PKCS#12 file in the settings folder's certificates.</summary>
    internal static void WriteCarolCertificate(string settings)
    {
        // A 2048-bit RSA key with a certificate valid from a day ago to 30 days ahead; the day
        // back keeps it valid even if clocks differ slightly.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=carol", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        Directory.CreateDirectory(Path.Combine(settings, JsonSecureStorage.CertificatesFolder));
        // The PKCS#12 password is the PIN the test later enters.
        File.WriteAllBytes(Path.Combine(settings, JsonSecureStorage.CertificatesFolder, "carol.p12"), certificate.Export(X509ContentType.Pkcs12, "1234"));
    }

    [Fact]
    public async Task CertificateFromTheSettingsFolderSignsInWithItsPin()
    {
        WriteCarolCertificate(_settings);

        await AddProfileAsync("certificates");
        // Waits until the client has found the certificate in the settings folder and preselected
        // it by thumbprint.
        var action = await _ui.LoginActionAsync("loginCertificate", a => a.GetProperty("selectedCertificate").ValueKind == JsonValueKind.String);
        var thumbprint = action.GetProperty("selectedCertificate").GetString();
        // The first call, without a PIN, makes the client ask for one (showPinUi); only the second
        // call, with the PIN, signs in.
        await _ui.CallAsync("loginCertificate", new { certificateThumbprint = thumbprint });
        await _ui.LoginActionAsync("loginCertificate", a => a.GetProperty("showPinUi").GetBoolean());
        await _ui.CallAsync("loginCertificate", new { certificateThumbprint = thumbprint, pin = "1234" });
        Assert.Equal("carol", await _ui.SignedInAsync());
    }

    [Fact]
    public async Task SamlWithoutTokenGoesToTheBrowserAndTheTokenComesBackThroughTheCallback()
    {
        await AddProfileAsync("sso");
        await _ui.LoginActionAsync("loginExternal");
        await _ui.CallAsync("loginExternal", new { });
        // loginExternal makes the client send the browser link through samlLink instead of opening
        // a browser.
        var link = await _ui.SamlLinkAsync(0);

        var answer = await (await SignInPageAsync(link, "sara", "sara-password")).Content.ReadAsStringAsync();
        // The controller's answer is a form that posts the SAML response to the client's own
        // listener on 127.0.0.1. Its action is raw attribute text, so it is HTML-decoded before
        // posting.
        var callback = Regex.Match(answer, "action=\"([^\"]+)\"").Groups[1].Value;
        var fields = Regex.Matches(answer, "name=\"([^\"]+)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        Assert.StartsWith("http://127.0.0.1:", callback);
        (await Browser.PostAsync(WebUtility.HtmlDecode(callback), new FormUrlEncodedContent(fields))).EnsureSuccessStatusCode();
        Assert.Equal("sara", await _ui.SignedInAsync());
    }

    [Fact]
    public async Task OidcCodeFlowKeepsTheRefreshTokenForTheNextSignInAndABrokenOneGoesBackToTheBrowser()
    {
        await AddProfileAsync("openid");
        await _ui.LoginActionAsync("loginExternal");
        await _ui.CallAsync("loginExternal", new { });
        var redirect = await SignInPageAsync(await _ui.SamlLinkAsync(0), "olivia", "olivia-password");
        // After the password, the controller redirects to the client's local callback with the
        // code, and GETting that Location completes the sign-in.
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        (await Browser.GetAsync(redirect.Headers.Location)).EnsureSuccessStatusCode();
        Assert.Equal("olivia", await _ui.SignedInAsync());

        await _ui.CallAsync("logout", new { clearCredentials = false });
        // Clearing before each wait keeps an older loginExternal action, or the first signed-in
        // model, from satisfying it.
        _ui.Clear();
        await _ui.LoginActionAsync("loginExternal");
        _ui.Clear();
        await _ui.CallAsync("loginExternal", new { });
        Assert.Equal("olivia", await _ui.SignedInAsync());
        // Still one link: the second sign-in used the stored refresh token without a trip to the
        // browser.
        Assert.Single(_ui.SamlLinks);

        // With the token revoked, the client falls back to a new authorize link, as the second
        // samlLink shows. It also drops the broken token from the secure storage file.
        _controller.RevokeRefreshTokens();
        await _ui.CallAsync("logout", new { clearCredentials = false });
        _ui.Clear();
        await _ui.LoginActionAsync("loginExternal");
        await _ui.CallAsync("loginExternal", new { });
        Assert.Contains("/authorize?", await _ui.SamlLinkAsync(1));
        Assert.Empty(JsonDocument.Parse(File.ReadAllText(Path.Combine(_settings, JsonSecureStorage.FileName))).RootElement.GetProperty("OidcRefreshTokens").EnumerateObject());
    }

    private async Task<JsonElement> SecondFactorAsync(string username)
    {
        await AddProfileAsync("local");
        // The controller users follow the pattern name plus "-password"; the username alone
        // decides which second factor is enrolled.
        await PasswordAsync(username, username + "-password");
        return await _ui.LoginActionAsync("loginOnBoardingOtp");
    }

    [Fact]
    public async Task OtpOnFirstSignInShowsTheSecretAndBarcodeAndTakesItsCode()
    {
        var action = await SecondFactorAsync("otto");
        var secret = action.GetProperty("secret").GetString();
        Assert.StartsWith("otpauth://totp/", action.GetProperty("otpAuthUrl").GetString());
        // The barcode is sent base64-encoded and must decode to at least one byte.
        Assert.NotEmpty(Convert.FromBase64String(action.GetProperty("barcode").GetString()));
        await _ui.CallAsync("loginOnBoardingOtp", new { otp = Totp(secret) });
        Assert.Equal("otto", await _ui.SignedInAsync());
    }

    [Fact]
    public async Task WrongOtpKeepsTheUserOnTheSecondFactorWithAnError()
    {
        var action = await SecondFactorAsync("otto");
        // Chooses whichever of 000000 and 111111 differs from the current code.
        var wrong = Totp(action.GetProperty("secret").GetString()) == "000000" ? "111111" : "000000";
        await _ui.CallAsync("loginOnBoardingOtp", new { otp = wrong });
        action = await _ui.LoginActionAsync("loginOnBoardingOtp", a => a.GetProperty("errorMessage").ValueKind == JsonValueKind.Object);
        Assert.False(string.IsNullOrEmpty(action.GetProperty("errorMessage").GetProperty("message").GetString()));
    }

    [Fact]
    public async Task FirstFactorExpiredDuringOnBoardingGoesBackToTheLogin()
    {
        // The controller keeps the first factor for one second, and the 1.5 s pause runs past that
        // before the code is sent.
        await StartControllerAsync(data => data.OnBoardingSeconds = 1);
        var action = await SecondFactorAsync("otto");
        await Task.Delay(1500);
        // Cleared so the wait finds the new login action carrying the error, not the one from
        // before onboarding.
        _ui.Clear();
        await _ui.CallAsync("loginOnBoardingOtp", new { otp = Totp(action.GetProperty("secret").GetString()) });
        var login = await _ui.LoginActionAsync("loginCredentials", a => a.GetProperty("errorMessage").ValueKind == JsonValueKind.Object);
        Assert.Contains("expired", login.GetProperty("errorMessage").GetProperty("message").GetString());
    }

    [Fact]
    public async Task PushOnFirstSignInWaitsForTheApproval()
    {
        var action = await SecondFactorAsync("pia");
        Assert.True(action.GetProperty("waitingPush").GetBoolean());
        // ApprovePush succeeds only once the client's push request is waiting at the controller,
        // so it is retried through WaitAsync until it returns true.
        await _ui.WaitAsync(() => _controller.ApprovePush("pia") ? "approved" : null, "push waiting at the controller");
        Assert.Equal("pia", await _ui.SignedInAsync());
    }

    [Fact]
    public async Task RadiusChallengeOnFirstSignInShowsItsMessageAndTakesTheAnswer()
    {
        var action = await SecondFactorAsync("rita");
        Assert.Contains("Enter the code of your authenticator.", action.GetProperty("message").GetString());
        // The code is computed locally from the same fixed secret the controller checks against.
        await _ui.CallAsync("loginOnBoardingOtp", new { otp = Totp("JBSWY3DPEHPK3PXP") });
        Assert.Equal("rita", await _ui.SignedInAsync());
    }

    [Fact]
    public async Task Fido2OnFirstSignInRegistersTheSoftwareAuthenticatorWithItsPin()
    {
        // The PIN is static and shared by every test in the process, so the finally block always
        // resets it.
        Fido2Wrapper.SoftwareAuthenticatorPin = "4321";
        try
        {
            var action = await SecondFactorAsync("fred");
            Assert.True(action.GetProperty("fido2").GetBoolean());
            // An empty answer starts registration, and the client then asks for the
            // authenticator's PIN (fido2PinRequired).
            await _ui.CallAsync("loginOnBoardingOtp", new { });
            await _ui.LoginActionAsync("loginOnBoardingOtp", a => a.GetProperty("fido2PinRequired").GetBoolean());
            await _ui.CallAsync("loginOnBoardingOtp", new { fido2Pin = "4321" });
            Assert.Equal("fred", await _ui.SignedInAsync());
        }
        finally
        {
            Fido2Wrapper.SoftwareAuthenticatorPin = null;
        }
    }

    [Fact]
    public async Task SignOutKeepsOrClearsTheCredentials()
    {
        await AddProfileAsync("local");
        await PasswordAsync("alice", "alice-password", rememberMe: true);
        await _ui.SignedInAsync();

        _ui.Clear();
        await _ui.CallAsync("logout", new { clearCredentials = false });
        // Waiting for authenticating false skips the model shown while the sign-out is in
        // progress.
        var action = await _ui.LoginActionAsync("loginCredentials", a => !a.GetProperty("authenticating").GetBoolean());
        Assert.Equal("alice", action.GetProperty("username").GetString());
        Assert.True(action.GetProperty("useStoredCredentials").GetBoolean());
        _ui.Clear();
        // useStoredCredentials signs in with the remembered password, without sending it again.
        await _ui.CallAsync("loginCredentials", new { username = "alice", useStoredCredentials = true, rememberMe = true });
        await _ui.SignedInAsync();

        _ui.Clear();
        await _ui.CallAsync("logout", new { clearCredentials = true });
        action = await _ui.LoginActionAsync("loginCredentials", a => !a.GetProperty("authenticating").GetBoolean());
        Assert.False(action.GetProperty("useStoredCredentials").GetBoolean(), action.ToString());
        // With clearCredentials true, the stored password is gone from the secure storage file
        // too.
        Assert.Empty(JsonDocument.Parse(File.ReadAllText(Path.Combine(_settings, JsonSecureStorage.FileName))).RootElement.GetProperty("Credentials").EnumerateObject());
    }
}
