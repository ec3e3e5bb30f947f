using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic;

public delegate void StartProfileSwitchDelegate();
public delegate void FinishProfileSwitchDelegate();

/// <summary>
/// Runs the client: starts up the setup, waits for the UI when asked to, then processes the
/// session collection every logic timeout until shut down.
/// </summary>
public class BusinessLogic : IAsyncDisposable
{
    private const string StartIssue = "The start: client program, settings and storage, BusinessLogic, and the UI service";

    private readonly SetupLogic _setupLogic;
    private readonly StatusProvider _statusProvider;
    private readonly SessionCollectionLogic _sessionCollectionLogic;
    private readonly int _logicTimeout;
    private readonly bool _waitForReady;

    private BusinessLogic(SetupLogic setupLogic, StatusProvider statusProvider, SessionCollectionLogic sessionCollectionLogic, int logicTimeout, bool waitForReady)
    {
        _setupLogic = setupLogic;
        _statusProvider = statusProvider;
        _sessionCollectionLogic = sessionCollectionLogic;
        _logicTimeout = logicTimeout;
        _waitForReady = waitForReady;
    }

    /// <summary>
    /// Returns the logic at once (not a Task); WaitForReady awaits its start-up.
    /// </summary>
    public static BusinessLogic CreateAsync(SetupLogic setupLogic, StatusProvider statusProvider, SessionCollectionLogic sessionCollectionLogic, int logicTimeout, bool waitForReady)
    {
        return new BusinessLogic(setupLogic, statusProvider, sessionCollectionLogic, logicTimeout, waitForReady);
    }

    public Task WaitForReady()
    {
        throw new NotImplementedException(StartIssue);
    }

    public Task StartAsync()
    {
        throw new NotImplementedException(StartIssue);
    }

    public void Shutdown()
    {
        throw new NotImplementedException(StartIssue);
    }

    public ValueTask DisposeAsync()
    {
        throw new NotImplementedException(StartIssue);
    }
}
