/*
 * Runs the client on top of ApplicationContext: the business logic is started first, then a
 * service listener is created through the injected factory, and the call waits until the business
 * logic task ends. The listener's OnShutdown event is wired to ShutdownBusinessLogic.
 * RestartServiceListenerIfNeededAsync creates a listener if none exists. Otherwise it pings the
 * current one and raises OnServiceListenerReady on success, or replaces the listener after three
 * failed pings. Whenever a listener is dropped, its OnShutdown handler is removed before disposal,
 * so an old listener can no longer shut down the business logic.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.App;

public class App : ApplicationContext
{
    private readonly IServiceListenerFactory _serviceListenerFactory;

    private IServiceListener _serviceListener;

    private const bool _isDebug = false;
    public const bool DefaultQuitOnConnectionLost = true;

    public App(LogicFactory logicFactory, IServiceListenerFactory serviceListenerFactory)
        : base(logicFactory)
    {
       _serviceListenerFactory = serviceListenerFactory;
    }

    public event Action OnServiceListenerReady;

    /// <summary>
    /// Logs any exception the app domain does not handle as fatal; each call adds another handler,
    /// so calling it twice logs every such exception twice.
    /// </summary>
    public static void RegisterAppExceptionHandler()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var e = (Exception)args.ExceptionObject;
            Log.Fatal("App".CreateCallerLog($"Unhandled exception '{e}"));
        };
    }

    /// <summary>
    /// Invokes func in every case and returns its result.
    /// </summary>
    public static TReturnType EvaluateIfRelease<TReturnType>(Func<TReturnType> func) => func.Invoke();

    protected override async ValueTask DisposeAsyncCore()
    {
        if (_serviceListener != null)
        {
            _serviceListener.OnShutdown -= ShutdownBusinessLogic;
            _serviceListener.Dispose();
            _serviceListener = null;
        }
        // The listener is torn down before the base class shuts down and disposes the business
        // logic.
        await base.DisposeAsyncCore().ConfigureAwait(false);
    }

    public async Task RestartServiceListenerIfNeededAsync()
    {
        if (_serviceListener == null)
        {
            RestartServiceListener();
            return;
        }

        // When the check fails, CheckServiceListenerAsync has already replaced the listener, and
        // OnServiceListenerReady is not raised.
        if (await CheckServiceListenerAsync().ConfigureAwait(false))
        {
            OnServiceListenerReady?.Invoke();
        }
    }

    /// <summary>
    /// Pings with a 1000 ms timeout up to three times and waits 1000 ms between attempts, but not
    /// after the last one. If every ping runs to its timeout, about 5 s pass before the listener is
    /// restarted and false is returned.
    /// </summary>
    private async Task<bool> CheckServiceListenerAsync()
    {
        const int timeOutMillis = 1000;
        const int maxAttempts = 3;

        for (var i = 0; i < maxAttempts; i++)
        {
            if (await _serviceListener.PingAsync(timeOutMillis))
            {
                return true;
            }

            if (i < maxAttempts - 1)
            {
                await Task.Delay(timeOutMillis);
            }
        }

        Log.Warn("Failed to ping UI - restarting service listener");
        RestartServiceListener();
        return false;
    }

    public void RestartServiceListener()
    {
        if (_serviceListener != null)
        {
            _serviceListener.OnShutdown -= ShutdownBusinessLogic;
            _serviceListener.Dispose();
        }

        _serviceListener = _serviceListenerFactory.CreateServiceListener();
        _serviceListener.OnShutdown += ShutdownBusinessLogic;
        _serviceListener.Start();
    }

    /// <summary>
    /// The listener is created only after StartBusinessLogic has waited for readiness and started
    /// the logic task.
    /// </summary>
    public async Task RunUntilExit()
    {
        await StartBusinessLogic().ConfigureAwait(false);
        RestartServiceListener();
        await WaitForBusinessLogicThreadAsync().ConfigureAwait(false); // waits until business logic returns
    }
}
