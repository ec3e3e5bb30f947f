/*
 * Owns the BusinessLogic built by the LogicFactory and drives its life cycle for subclasses.
 * StartBusinessLogic waits until it is ready, logs process and environment details, enables native
 * shim logging and starts it on a thread-pool task. WaitForBusinessLogicThreadAsync awaits that
 * task. Disposal runs once, shutting the logic down and disposing it. Subclasses overriding
 * DisposeAsyncCore call the base so the business logic is still released.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Ssl;
using Shared.Utility.Version;

namespace Shared.Client.App;

public class ApplicationContext : IAsyncDisposable
{
    private readonly BusinessLogic _businessLogic;
    private readonly Os _osInformation;

    private Task _businessLogicTask;

    // SslWrapper
    private static readonly SslWrapper.LogCallback ShimLogCallback = LogFunction;
    /// <summary>
    /// Both delegates are held in static fields so they stay referenced while native code keeps the
    /// callbacks; a delegate passed inline could be collected by the garbage collector.
    /// </summary>
    private static readonly Fido2Wrapper.LogCallback ShimFido2LogCallback = LogFunction;

    /// <summary>
    /// 0 until the first DisposeAsync; Interlocked.Exchange sets it to 1, so repeated or concurrent
    /// calls run DisposeAsyncCore only once.
    /// </summary>
    private int _disposed;

    protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true)
    {
        _businessLogic = logicFactory.CreateBusinessLogic(waitForReady);
        _osInformation = logicFactory.OsInformation;
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        await DisposeAsyncCore().ConfigureAwait(false);
    }

    protected virtual async ValueTask DisposeAsyncCore()
    {
        // Guards against a null business logic returned by the factory.
        if (_businessLogic == null) { return; }

        _businessLogic.Shutdown();
        await _businessLogic.DisposeAsync().ConfigureAwait(false);
    }

    protected void ShutdownBusinessLogic()
    {
        Log.Debug("Shutdown business logic");
        _businessLogic?.Shutdown();
    }

    protected async Task StartBusinessLogic()
    {
        await _businessLogic.WaitForReady();
        Log.Info("Process starting.");
        Log.Info("Running as user '" + Environment.UserName + "'.");
        Log.Info("Client Version: " + ApplicationVersion.Current()?.Version);
        Log.Info("OS Information: " + _osInformation.Name + " " + _osInformation.Version);
        Log.Info($"Runtime Version: {Environment.Version}");
        Log.Info("Hostname: " + Environment.MachineName);
        Log.Info("DNS Hostname: " + Dns.GetHostName());

        SetShimLogging();
        Log.Info("Using: " + SslWrapper.shim_get_ssl_version());

        // Start business logic
        _businessLogicTask = Task.Run(() => _businessLogic.StartAsync());
        Log.Debug("BusinessLogic Thread ended");
    }

    private static void SetShimLogging()
    {
        // Native callbacks are registered only when Log.Level is at most Warn; otherwise neither
        // native library receives a callback.
        if (Log.Level > Logging.LogLevels.Warn)
        {
            return;
        }

        SslWrapper.shim_set_log_callback(ShimLogCallback, SslWrapper.ShimLogLevel.Level2);
        Fido2Wrapper.shim_fido2_set_log_callback(ShimFido2LogCallback, Fido2Wrapper.Fido2ShimLogLevel.Level2);
    }

    private static void LogFunction(string text) => Log.Debug($"SHIM: '{text}'");

    protected async Task WaitForBusinessLogicThreadAsync()
    {
        Log.Debug("Waiting for logic thread to end");
        // Null when StartBusinessLogic has not reached Task.Run, for example if it threw earlier;
        // then there is nothing to wait for.
        if (_businessLogicTask == null)
        {
            return;
        }
        await _businessLogicTask.ConfigureAwait(false);
        Log.Debug("Logic thread ended");
    }
}
