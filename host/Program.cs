using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Service;

namespace Shared.Host;

/// <summary>
/// The start of the client:
/// <c>Host --settings DIR [--mode ui|service] [--client-type win|full|web]</c>.
/// The settings folder holds settings.json (the client's settings and the ports of the UI, VPN
/// driver and configurator channels) and secure-storage.json.
/// </summary>
public static class Program
{
    public const string Usage = "usage: Host --settings DIR [--mode ui|service] [--client-type win|full|web]";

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

        Console.WriteLine($"UI port: {client.UiPort}");
        await client.Completion.ConfigureAwait(false);
        return 0;
    }

    /// <summary>
    /// Builds the client from the options and starts it; Completion ends when it has shut down.
    /// </summary>
    public static RunningClient Start(string[] args)
    {
        string settings = null, mode = "ui", clientTypeName = "win";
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
        if (mode == "service")
        {
            throw new ArgumentException("--mode service is not available yet (headless service mode comes with ServiceApp)");
        }
        if (mode != "ui")
        {
            throw new ArgumentException($"unknown mode {mode}");
        }

        var clientType = clientTypeName.ToLowerInvariant() switch
        {
            "win" => ClientType.Win,
            "full" => ClientType.Full,
            "web" => ClientType.Web,
            _ => throw new ArgumentException($"unknown client type {clientTypeName}")
        };

        var settingsManager = new JsonSettingsManager(settings);
        var appConfig = new AppConfiguration(settingsManager, new JsonSecureStorage(settings))
        {
            SystemInformationProvider = new HostSystemInformationProvider(settingsManager),
            // Security keys through the FIDO2 shim (here its software authenticator).
            Fido2Handler = new Fido2Handler(new Fido2ShimCommunication())
        };

        var driver = new TcpTextCommunicationFactory("127.0.0.1", settingsManager.Data.VpnDriverPort);
        var logicFactory = clientType switch
        {
            ClientType.Full => LogicFactory.Mobile(appConfig, () => new VpnDriver(driver, appConfig.PlatformTools)),
            ClientType.Web => LogicFactory.Web(appConfig, driver),
            _ => new LogicFactory(appConfig, driver, new NullVersionUpdateLogic(), clientType)
        };

        var uiServer = new TcpServiceServerCommunicationFactory("127.0.0.1", settingsManager.Data.UiPort);
        uiServer.Start();
        var app = new Client.App.App(logicFactory, new LiveAppServiceListenerFactory(uiServer, logicFactory));
        Log.Info($"Client ({clientType}) listening for the UI on 127.0.0.1:{uiServer.Port}, settings in '{Path.GetFullPath(settings)}'.");
        return new RunningClient(uiServer.Port, RunAsync(app, uiServer));
    }

    private static async Task RunAsync(Client.App.App app, TcpServiceServerCommunicationFactory uiServer)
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
            Log.Info("Client stopped.");
        }
    }
}

public record RunningClient(int UiPort, Task Completion);
