using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Resources;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Proxy;
using Shared.Service;

namespace Shared.Host;

/// <summary>
/// The start of the client:
/// <c>Host --settings DIR [--mode ui|service] [--client-type win|full|web|headless|lite]</c>.
/// The settings folder holds settings.json (the client's settings and the ports of the UI, VPN
/// driver and configurator channels) and secure-storage.json (not the web client: its secure
/// storage is the blob its UI keeps).
/// </summary>
public static class Program
{
    public const string Usage = "usage: Host --settings DIR [--mode ui|service] [--client-type win|full|web|headless|lite]";

    public static async Task<int> Main(string[] args)
    {
        Log.AddTarget(new ConsoleLog());
        Client.App.App.RegisterAppExceptionHandler();
        RunningClient client;
        try
        {
            client = Start(args);
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine(Usage);
            return 2;
        }

        Console.WriteLine(client.Stop == null ? $"UI port: {client.UiPort}" : $"Configurator port: {client.UiPort}");
        if (client.Stop != null)
        {
            // A service ends on Ctrl+C or SIGTERM: it signs out first.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; client.Stop(); };
            using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; client.Stop(); });
            await client.Completion.ConfigureAwait(false);
            return 0;
        }
        await client.Completion.ConfigureAwait(false);
        return 0;
    }

    /// <summary>
    /// Builds the client from the options and starts it; Completion ends when it has shut down.
    /// </summary>
    public static RunningClient Start(string[] args)
    {
        string settings = null, mode = "ui", clientTypeName = null;
        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException($"{args[i]} needs a value");
            switch (args[i])
            {
                case "--settings": settings = value; break;
                case "--mode": mode = value; break;
                case "--client-type": clientTypeName = value; break;
                default: throw new ArgumentException($"unknown option {args[i]}");
            }
            i++;
        }

        if (settings == null)
        {
            throw new ArgumentException("--settings is required");
        }
        if (mode != "ui" && mode != "service")
        {
            throw new ArgumentException($"unknown mode {mode}");
        }

        var clientType = (clientTypeName ?? (mode == "service" ? "headless" : "win")).ToLowerInvariant() switch
        {
            "headless" => ClientType.Headless,
            "win" => ClientType.Win,
            "full" => ClientType.Full,
            "web" => ClientType.Web,
            "lite" => ClientType.Lite,
            _ => throw new ArgumentException($"unknown client type {clientTypeName}")
        };

        // The client's own log is also kept in the settings folder, where the log package takes it from.
        var logs = Path.Combine(settings, "logs");
        var fileLog = new FileLog(Path.Combine(logs, "application", "client.log"));
        Log.AddTarget(fileLog);
        if (mode == "service")
        {
            return WithFileLog(ServiceMode.Start(settings, clientType), fileLog);
        }

        // The web client keeps its secure storage in the UI's blob and takes its system
        // information from the browser.
        var web = clientType == ClientType.Web;
        var settingsManager = new JsonSettingsManager(settings) { IsWeb = web };
        var appConfig = new AppConfiguration(settingsManager, web ? new WebSecureStorage() : new JsonSecureStorage(settings))
        {
            SystemInformationProvider = web ? new WebSystemInformationProvider(logs) : new HostSystemInformationProvider(settingsManager, logs),
            DeviceScriptHandler = new LinuxDeviceScriptHandler(settingsManager),
            // Security keys through the FIDO2 shim (here its software authenticator).
            Fido2Handler = new Fido2Handler(new Fido2ShimCommunication())
        };

        var driver = new TcpTextCommunicationFactory("127.0.0.1", settingsManager.Data.VpnDriverPort);
        var logicFactory = clientType switch
        {
            ClientType.Full => LogicFactory.Mobile(appConfig, () => new VpnDriver(driver, appConfig.PlatformTools)),
            ClientType.Web => LogicFactory.Web(appConfig, driver),
            ClientType.Lite => LiteClient(appConfig, settings, settingsManager.Data.VpnDriverPort),
            _ => new LogicFactory(appConfig, driver, new LinuxVersionUpdateLogic(settingsManager, Path.Combine(settings, "updates")), clientType)
        };
        if (appConfig.SecureStorage is WebSecureStorage webStorage)
        {
            webStorage.StatusProvider = logicFactory.StatusProvider;
        }

        // The UI's locale (setLocale) is kept in settings.json across a restart.
        I18NHelper.SetLanguageFromLocale(settingsManager.Data.Locale);
        Action<string> keepLocale = locale => settingsManager.Update(d => d.Locale = locale);
        I18NHelper.OnLocaleChanged += keepLocale;

        var uiServer = new TcpServiceServerCommunicationFactory("127.0.0.1", settingsManager.Data.UiPort);
        uiServer.Start();
        var app = new Client.App.App(logicFactory, new LiveAppServiceListenerFactory(uiServer, logicFactory));
        Log.Info($"Client ({clientType}) listening for the UI on 127.0.0.1:{uiServer.Port}, settings in '{Path.GetFullPath(settings)}'.");
        return WithFileLog(new RunningClient(uiServer.Port, RunAsync(app, uiServer, keepLocale)), fileLog);
    }

    /// <summary>
    /// The log file is closed once the client has stopped.
    /// </summary>
    private static RunningClient WithFileLog(RunningClient client, FileLog fileLog)
    {
        async Task CloseAsync()
        {
            try
            {
                await client.Completion.ConfigureAwait(false);
            }
            finally
            {
                Log.RemoveTarget(fileLog);
                fileLog.Dispose();
            }
        }

        return client with { Completion = CloseAsync() };
    }

    /// <summary>
    /// The Lite client: every session's driver is the one proxy device (a local HTTP proxy with a
    /// PAC file), made when the first session needs it. Its gateways are reached through the
    /// stand-in at VpnDriverPort.
    /// </summary>
    private static LogicFactory LiteClient(AppConfiguration appConfig, string settings, int gatewayPort)
    {
        SdpProxyWrapper.GatewayRelayPort = gatewayPort;
        var device = new Lazy<ProxyVpnDevice>(() => new ProxyVpnDevice(new FileProxyAutoConfig(settings)));
        return LogicFactory.Proxy(appConfig, () => new ProxyVpnDriver(device.Value), new LinuxVersionUpdateLogic(appConfig.SettingsManager, Path.Combine(settings, "updates")));
    }

    private static async Task RunAsync(Client.App.App app, TcpServiceServerCommunicationFactory uiServer, Action<string> keepLocale)
    {
        await Task.Yield();
        try
        {
            await app.RunUntilExit().ConfigureAwait(false);
        }
        finally
        {
            await app.DisposeAsync().ConfigureAwait(false);
            uiServer.Dispose();
            I18NHelper.OnLocaleChanged -= keepLocale;
            Log.Info("Client stopped.");
        }
    }
}

/// <summary>
/// UiPort is the configurator port in service mode; Stop (service mode) signs out and ends the run.
/// </summary>
public record RunningClient(int UiPort, Task Completion, Action Stop = null);
