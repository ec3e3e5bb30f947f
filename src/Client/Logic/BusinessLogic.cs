using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.Logic;

public delegate void StartProfileSwitchDelegate();
public delegate void FinishProfileSwitchDelegate();

/// <summary>
/// Runs the client: starts up the setup, waits for the UI when asked to, then processes the
/// session collection every logic timeout until shut down.
/// </summary>
public class BusinessLogic : IAsyncDisposable
{
    private readonly SetupLogic _setupLogic;
    private readonly StatusProvider _statusProvider;
    private readonly SessionCollectionLogic _sessionCollectionLogic;
    private readonly int _logicTimeout;
    private readonly bool _waitForReady;
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _startUp;
    private Task _loop = Task.CompletedTask;
    private int _shutdownCalled;

    private BusinessLogic(SetupLogic setupLogic, StatusProvider statusProvider, SessionCollectionLogic sessionCollectionLogic, int logicTimeout, bool waitForReady)
    {
        _setupLogic = setupLogic;
        _statusProvider = statusProvider;
        _sessionCollectionLogic = sessionCollectionLogic;
        _logicTimeout = logicTimeout;
        _waitForReady = waitForReady;
        _statusProvider.OnReady += HandleReady;
        _statusProvider.OnShutdown += Shutdown;
        _startUp = Task.Run(StartUpAsync);
    }

    /// <summary>
    /// Returns the logic at once (not a Task); WaitForReady awaits its start-up.
    /// </summary>
    public static BusinessLogic Create(SetupLogic setupLogic, StatusProvider statusProvider, SessionCollectionLogic sessionCollectionLogic, int logicTimeout, bool waitForReady)
    {
        return new BusinessLogic(setupLogic, statusProvider, sessionCollectionLogic, logicTimeout, waitForReady);
    }

    private void HandleReady() => _ready.TrySetResult();

    /// <summary>
    /// The setup start-up: stored profiles loaded, the stored selected profile restored, loading
    /// cleared. It does not wait for the UI.
    /// </summary>
    private async Task StartUpAsync()
    {
        try
        {
            await _setupLogic.StartUpAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Error($"Setup start-up failed: {e}");
        }
        _statusProvider.SendCurrentState();
    }

    public Task WaitForReady() => _startUp;

    /// <summary>
    /// Waits for the UI's ready when asked to, then processes the sessions every logic timeout
    /// until shut down; an exception in one pass is logged and the next pass runs.
    /// </summary>
    public Task StartAsync()
    {
        _loop = RunAsync();
        return _loop;
    }

    private async Task RunAsync()
    {
        var token = _shutdown.Token;
        if (_waitForReady)
        {
            Log.Info("Waiting for the UI to be ready.");
            await Task.WhenAny(_ready.Task, Task.Delay(Timeout.Infinite, token)).ConfigureAwait(false);
        }

        while (!token.IsCancellationRequested)
        {
            try
            {
                await _sessionCollectionLogic.ProcessAsync(Time.GetTimeInSecondsSinceStart()).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error($"Business logic pass failed: {e}");
            }

            try
            {
                await Task.Delay(_logicTimeout, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        Log.Info("Business logic stopped.");
    }

    public void Shutdown()
    {
        if (Interlocked.Exchange(ref _shutdownCalled, 1) != 0)
        {
            return;
        }

        Log.Info("Business logic shutting down.");
        _shutdown.Cancel();
    }

    public async ValueTask DisposeAsync()
    {
        Shutdown();
        await _loop.ConfigureAwait(false);
        _statusProvider.OnReady -= HandleReady;
        _statusProvider.OnShutdown -= Shutdown;
        await _sessionCollectionLogic.DisposeAsync().ConfigureAwait(false);
    }
}
