using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Factory;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Service;

namespace Shared.Host;

/// <summary>
/// The settings of the headless service: those of settings.json, marked as a service, with the
/// preferred authentication certificate from the configurator; PINs are always cached, so the
/// configured certificate's password reaches the certificate sign-in as its PIN.
/// </summary>
public class ServiceSettingsManager : JsonSettingsManager, ISettingsManager
{
    public ServiceSettingsManager(string settingsFolder) : base(settingsFolder)
    {
    }

    public IConfiguratorManager Configurator { get; set; }

    public bool IsService => true;

    public new bool PinCaching { get => true; set { } }

    public string PreferredAuthenticationCertificateName => Configurator?.PreferredAuthenticationCertificateName;
}

/// <summary>
/// The secure storage of the headless service: that of secure-storage.json, whose authentication
/// certificates are the configured one and, with the local-computer switch on, those of the
/// settings folder's certificates folder (this host's stand-in for the computer's store).
/// </summary>
public class ServiceSecureStorage : JsonSecureStorage, ISecureStorage
{
    public ServiceSecureStorage(string settingsFolder) : base(settingsFolder)
    {
    }

    public JsonConfiguratorManager Configurator { get; set; }

    public new List<SecureCertificate> FetchAuthenticationCertificates()
    {
        var certificates = new List<SecureCertificate>();
        if (Configurator?.GetAuthenticationCert() is { } configured)
        {
            certificates.Add(configured);
        }

        if (Configurator?.UseLocalComputerCertificateStore == true)
        {
            certificates.AddRange(base.FetchAuthenticationCertificates());
        }

        return certificates;
    }
}

/// <summary>
/// The start in service mode: the client without a UI, configured over the configurator channel
/// (127.0.0.1, the ConfiguratorPort setting, one command a line).
/// </summary>
public static class ServiceMode
{
    public static RunningClient Start(string settings, ClientType clientType)
    {
        var settingsManager = new ServiceSettingsManager(settings);
        var secureStorage = new ServiceSecureStorage(settings);
        var configurator = new JsonConfiguratorManager(settings, settingsManager, secureStorage);
        settingsManager.Configurator = configurator;
        secureStorage.Configurator = configurator;
        var appConfig = new AppConfiguration(settingsManager, secureStorage)
        {
            SystemInformationProvider = new HostSystemInformationProvider(settingsManager, Path.Combine(settings, "logs")),
            PlatformTools = new AlwaysOnHeadlessPlatformTools()
        };

        var driver = new TcpTextCommunicationFactory("127.0.0.1", settingsManager.Data.VpnDriverPort);
        var logicFactory = new LogicFactory(appConfig, driver, new NullVersionUpdateLogic(), clientType);
        var configuratorServer = new TcpServiceServerCommunicationFactory("127.0.0.1", settingsManager.Data.ConfiguratorPort);
        configuratorServer.Start();
        var service = new ServiceApp(logicFactory.StatusProvider, configuratorServer, configurator, appConfig.PlatformTools, logicFactory, settings);
        Log.Info($"Service ({clientType}) listening for the configurator on 127.0.0.1:{configuratorServer.Port}, settings in '{Path.GetFullPath(settings)}'.");
        var stop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        return new RunningClient(configuratorServer.Port, RunAsync(service, configuratorServer, stop.Task), () => stop.TrySetResult());
    }

    /// <summary>
    /// Runs until stopped or until the logic shuts down; then signs out and ends.
    /// </summary>
    private static async Task RunAsync(ServiceApp service, TcpServiceServerCommunicationFactory configuratorServer, Task stop)
    {
        await Task.Yield();
        var run = service.StartService(blocking: true);
        await Task.WhenAny(run, stop).ConfigureAwait(false);
        try
        {
            await service.DisposeAsync().ConfigureAwait(false);
            await run.ConfigureAwait(false);
        }
        finally
        {
            configuratorServer.Dispose();
            Log.Info("Service stopped.");
        }
    }
}
