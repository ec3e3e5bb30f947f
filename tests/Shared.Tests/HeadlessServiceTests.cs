/*
 * Runs the host Program in service mode and drives it over its line-based TCP port. Each command
 * is answered "ok" or "error: ", and the tests check the result in the configurator JSON file on
 * disk. With a local controller and VPN driver service started, they also check that a configured
 * service signs in and connects, and that it signs out on stop. Login kinds it cannot complete are
 * reported unasked as "not-supported: " lines. Every test instance gets its own temporary settings
 * folder, which Dispose removes together with any controller and driver it started.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Shared.Host;
using Stubs.Controller;
using VpnDriverService;
using Program = Shared.Host.Program;

namespace Shared.Tests;

/// <summary>
/// The headless service, driven as a configurator drives it: Program in service mode, a TCP
/// connection to the configurator port (127.0.0.1, one command a line), a temporary settings
/// folder, free ports.
/// </summary>
public sealed class HeadlessServiceTests : IDisposable
{
    /// <summary>
    /// Bounds every read, status poll and shutdown wait, so a hung service fails a test instead of
    /// blocking it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    private readonly string _settings = Directory.CreateTempSubdirectory("headless-test-").FullName;
    private ControllerServer _controller;
    private DriverService _driver;

    public void Dispose()
    {
        // Controller and driver stay null in tests that never started them. A failed folder delete
        // is ignored so cleanup cannot fail the test.
        _controller?.DisposeAsync().AsTask().Wait();
        _driver?.Dispose();
        try { Directory.Delete(_settings, true); } catch (IOException) { }
    }

    /// <summary>
    /// The stand-in controller and VPN driver service on free ports, the driver's port in the
    /// service's settings.
    /// </summary>
    private async Task StartStandInsAsync()
    {
        _controller = await ControllerServer.StartAsync(ControllerData.Load(Path.Combine(AppContext.BaseDirectory, "controller-data.json")));
        _driver = new DriverService();
        // Port 0 lets the system pick a free port; the port actually bound is written as
        // VpnDriverPort. Tests call this before Start so the settings file is in place when the
        // service starts.
        File.WriteAllText(Path.Combine(_settings, JsonSettingsManager.FileName), $"{{\"VpnDriverPort\": {_driver.Start(0)}}}");
    }

    /// <summary>
    /// Polls every 200 ms until the answer starts with expected or Wait has passed. The last answer
    /// is returned either way, so the caller's assertion shows the real status.
    /// </summary>
    private static async Task<string> StatusAsync(Configurator configurator, string expected)
    {
        var until = DateTime.UtcNow + Wait;
        var status = await configurator.SendAsync("status");
        while (!status.StartsWith(expected) && DateTime.UtcNow < until)
        {
            await Task.Delay(200);
            status = await configurator.SendAsync("status");
        }
        return status;
    }

    /// <summary>
    /// The configurator's side: sends a command and reads its answer; the service's unasked
    /// reports (not-supported, failed) are kept apart.
    /// </summary>
    public sealed class Configurator : IDisposable
    {
        private readonly TcpClient _tcp = new();
        private StreamReader _reader;
        private StreamWriter _writer;
        public readonly List<string> Reports = new();

        public static async Task<Configurator> ConnectAsync(int port)
        {
            var configurator = new Configurator();
            await configurator._tcp.ConnectAsync("127.0.0.1", port);
            var stream = configurator._tcp.GetStream();
            configurator._reader = new StreamReader(stream, Encoding.UTF8);
            // UTF8Encoding(false) writes no byte order mark ahead of the first command. AutoFlush
            // sends each line at once, and "\n" ends every command.
            configurator._writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            return configurator;
        }

        /// <summary>
        /// While an answer is awaited, lines starting "not-supported: " or "failed: " are set aside
        /// in Reports and reading continues. With report true, the next line is returned whatever
        /// it is. A null line means the connection closed and is returned as is.
        /// </summary>
        private async Task<string> NextAsync(bool report)
        {
            while (true)
            {
                // WaitAsync throws a TimeoutException if no line arrives within Wait.
                var line = await _reader.ReadLineAsync().WaitAsync(Wait);
                if (line == null || report || !(line.StartsWith("not-supported: ") || line.StartsWith("failed: ")))
                    return line;
                Reports.Add(line);
            }
        }

        public async Task<string> SendAsync(string command)
        {
            await _writer.WriteLineAsync(command);
            return await NextAsync(false);
        }

        /// <summary>
        /// Returns a report already set aside by SendAsync if there is one, without removing it;
        /// otherwise it reads the next line.
        /// </summary>
        public async Task<string> ReportAsync() => Reports.Count > 0 ? Reports[0] : await NextAsync(true);

        public void Dispose() => _tcp.Dispose();
    }

    private RunningClient Start() => Program.Start(new[] { "--settings", _settings, "--mode", "service" });

    /// <summary>
    /// Completion is awaited with a bound, so a service that does not finish fails the test.
    /// </summary>
    private static async Task StopAsync(RunningClient service)
    {
        service.Stop();
        await service.Completion.WaitAsync(Wait);
    }

    /// <summary>
    /// Reads the file from disk on each call, so every assertion sees what the last command wrote.
    /// </summary>
    private JsonElement Configuration() =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(_settings, JsonConfiguratorManager.FileName))).RootElement;

    /// <summary>
    /// Builds a controller link whose path is the configuration JSON in URL-safe Base64: padding
    /// dropped, '+' as '-' and '/' as '_'.
    /// </summary>
    private static string Link(string host, string identityProvider)
    {
        var config = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $"{{\"profileName\":\"p\",\"caFingerprint\":\"abc\",\"identityProviderName\":\"{identityProvider}\"}}"));
        return $"https://{host}/{config.TrimEnd('=').Replace('+', '-').Replace('/', '_')}";
    }

    /// <summary>
    /// Creates a self-signed RSA 2048 certificate valid from a day ago to a day ahead. It is
    /// exported as a password-protected PFX into the settings folder, and its path is returned for
    /// the certificate command.
    /// </summary>
    private string CertificateFile(string name, string password)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var path = Path.Combine(_settings, name + ".pfx");
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx, password));
        return path;
    }

    [Fact]
    public async Task EachCommandIsAppliedThroughTheConfiguratorManagerAndStoppingEndsTheRun()
    {
        var service = Start();
        using var configurator = await Configurator.ConnectAsync(service.UiPort);

        Assert.Equal("ok", await configurator.SendAsync("controller-url " + Link("127.0.0.1:9443", "local")));
        Assert.StartsWith("https://127.0.0.1:9443/", Configuration().GetProperty("ControllerUrl").GetString());
        // Everything after the username, spaces included, is taken as the password.
        Assert.Equal("ok", await configurator.SendAsync("credentials alice s3cret with spaces"));
        Assert.Equal("alice", Configuration().GetProperty("Username").GetString());
        // The password is stored Base64-encoded, not as plain text.
        Assert.Equal("s3cret with spaces", Encoding.UTF8.GetString(Convert.FromBase64String(Configuration().GetProperty("Password").GetString())));
        // The certificate command copies the PFX to CertificateFileName and sets both the
        // authentication and preferred names from the certificate's CN.
        Assert.Equal("ok", await configurator.SendAsync($"certificate {CertificateFile("Alice", "pfx-pw")} pfx-pw"));
        Assert.Equal("Alice", Configuration().GetProperty("AuthenticationCertificateName").GetString());
        Assert.True(File.Exists(Path.Combine(_settings, JsonConfiguratorManager.CertificateFileName)));
        Assert.Equal("Alice", Configuration().GetProperty("PreferredAuthenticationCertificateName").GetString());
        Assert.Equal("ok", await configurator.SendAsync("certificate-name Alice Two"));
        Assert.Equal("Alice Two", Configuration().GetProperty("PreferredAuthenticationCertificateName").GetString());
        Assert.Equal("ok", await configurator.SendAsync("local-computer-store on"));
        Assert.True(Configuration().GetProperty("UseLocalComputerCertificateStore").GetBoolean());
        Assert.StartsWith("status: ", await configurator.SendAsync("status"));

        // Each removal leaves the property in the file with a JSON null value.
        foreach (var (removal, property) in new[] { ("credentials", "Username"), ("certificate", "AuthenticationCertificateName"), ("certificate-name", "PreferredAuthenticationCertificateName"), ("controller-url", "ControllerUrl") })
        {
            Assert.Equal("ok", await configurator.SendAsync("remove " + removal));
            Assert.Equal(JsonValueKind.Null, Configuration().GetProperty(property).ValueKind);
        }
        // These removals are answered "ok" even though no value of that kind was stored.
        Assert.Equal("ok", await configurator.SendAsync("remove ca-cert 127.0.0.1"));
        Assert.Equal("ok", await configurator.SendAsync("remove admin-collectives"));

        // An edit by hand is taken up on reload.
        File.WriteAllText(Path.Combine(_settings, JsonConfiguratorManager.FileName), "{\"Username\":\"bob\",\"Password\":\"\"}");
        Assert.Equal("ok", await configurator.SendAsync("reload"));
        // This command rewrites the file, so "bob" surviving shows that the reloaded values, not
        // the earlier ones, were kept.
        Assert.Equal("ok", await configurator.SendAsync("local-computer-store off"));
        Assert.Equal("bob", Configuration().GetProperty("Username").GetString());

        await StopAsync(service);
        // After stop the connection is closed: SendAsync either returns null at end of stream or
        // faults, and ContinueWith maps both to null.
        Assert.Null(await configurator.SendAsync("status").ContinueWith(t => t.IsFaulted ? null : t.Result));
    }

    [Fact]
    public async Task UnknownCommandsMissingArgumentsAndBadLinksAreErrorsThatChangeNothing()
    {
        var service = Start();
        using var configurator = await Configurator.ConnectAsync(service.UiPort);
        Assert.Equal("ok", await configurator.SendAsync("credentials alice pw"));
        var before = File.ReadAllText(Path.Combine(_settings, JsonConfiguratorManager.FileName));

        // Covers an empty line, an unknown command, an upper-case command name, missing and
        // invalid arguments, links without a usable configuration or with an empty identity
        // provider, a missing PFX file and a wrong PFX password.
        var lines = new[]
        {
            "", "bogus", "CREDENTIALS bob pw", "controller-url", "credentials", "credentials bob", "certificate",
            "certificate-name", "local-computer-store", "local-computer-store maybe", "remove", "remove everything",
            "remove ca-cert", "controller-url not a link", "controller-url https://127.0.0.1:9443",
            "controller-url https://127.0.0.1:9443/bm90LWpzb24", "controller-url " + Link("127.0.0.1:9443", ""),
            "certificate /no/such/file.pfx pw", $"certificate {CertificateFile("Bob", "right")} wrong"
        };
        foreach (var line in lines)
        {
            var answer = await configurator.SendAsync(line);
            // The message names the line and its answer, so a failing case can be identified.
            Assert.True(answer.StartsWith("error: "), $"'{line}' was answered '{answer}'");
        }

        // A byte-for-byte comparison shows that no failed command wrote the file.
        Assert.Equal(before, File.ReadAllText(Path.Combine(_settings, JsonConfiguratorManager.FileName)));
        await StopAsync(service);
    }

    [Theory]
    [InlineData("local")]
    [InlineData("certificates")]
    public async Task WithAConfigurationTheServiceSignsInByItselfAndConnectsAndStoppingSignsOut(string provider)
    {
        await StartStandInsAsync();
        var service = Start();
        using var configurator = await Configurator.ConnectAsync(service.UiPort);

        // The "local" provider signs in with username and password; "certificates" signs in with a
        // PFX and its password.
        var signIn = provider == "local" ? "credentials alice alice-password" : $"certificate {CertificateFile("carol", "carol-pin")} carol-pin";
        Assert.Equal("ok", await configurator.SendAsync(signIn));
        Assert.Equal("ok", await configurator.SendAsync("controller-url " + _controller.Link(provider)));
        var status = await StatusAsync(configurator, "status: Connected");
        Assert.True(status.StartsWith("status: Connected"), $"{status}; reports: {string.Join(", ", configurator.Reports)}");
        // Exactly one driver session must have received a deployment.
        var session = Assert.Single(_driver.Sessions, s => s.Deployment != null);

        await StopAsync(service);
        // Stopping the service signs out, which the driver sees as an "undeploy" on that session.
        Assert.Contains("undeploy", session.Received);
    }

    [Theory]
    [InlineData("sso", "credentials sara sara-password", "not-supported: Identity provider is not supported")]
    [InlineData("local", "credentials otto otto-password", "not-supported: On-boarding with two-factor authentication is not supported")]
    public async Task ALoginKindThatConfigurationCannotAnswerIsReportedAsNotSupported(string provider, string credentials, string report)
    {
        await StartStandInsAsync();
        var service = Start();
        using var configurator = await Configurator.ConnectAsync(service.UiPort);

        Assert.Equal("ok", await configurator.SendAsync(credentials));
        Assert.Equal("ok", await configurator.SendAsync("controller-url " + _controller.Link(provider)));
        // The report arrives unasked after the link is set, so it is read rather than requested.
        Assert.Equal(report, await configurator.ReportAsync());
        // The service stays Idle and repeats the report in parentheses in its status.
        Assert.Equal($"status: Idle ({report})", await configurator.SendAsync("status"));
        await StopAsync(service);
    }
}
