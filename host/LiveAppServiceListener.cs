using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Shared.Host;

/// <summary>
/// The UI listener of App: accepts the UI's connections on the server channel and hands each to
/// LiveAppHandler; a connection it turns away (a second UI) is closed. OnShutdown is raised by
/// LiveAppHandler's shutdown (the last UI gone for 10 s) and by StatusProvider.OnShutdown.
/// </summary>
public class LiveAppServiceListener : IServiceListener
{
    private readonly IServiceServerCommunicationFactory _server;
    private readonly StatusProvider _statusProvider;
    private readonly LiveAppHandler _handler;
    private readonly CancellationTokenSource _stop = new();

    public LiveAppServiceListener(IServiceServerCommunicationFactory server, EmpowerLiveAppFactory liveAppFactory, StatusProvider statusProvider, bool quitOnConnectionLost)
    {
        _server = server;
        _statusProvider = statusProvider;
        _handler = new LiveAppHandler(liveAppFactory, quitOnConnectionLost, RaiseShutdown);
        _statusProvider.OnShutdown += RaiseShutdown;
        _statusProvider.OnReady += PingReadyUi;
    }

    public event Action OnShutdown;

    private void RaiseShutdown() => OnShutdown?.Invoke();

    /// <summary>
    /// A UI that says it is ready is pinged once, so the channel is known to work both ways.
    /// </summary>
    private void PingReadyUi() => _ = Task.Run(async () => Log.Info($"UI answered ping: {await PingAsync(1000).ConfigureAwait(false)}"));

    public void Start()
    {
        _server.Start();
        _ = AcceptAsync(_stop.Token);
    }

    private async Task AcceptAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var communication = await _server.AcceptAsync(token).ConfigureAwait(false);
                if (_handler.CreateLiveApp(communication) == null)
                {
                    communication.Dispose();
                }
            }
            catch (Exception e) when (token.IsCancellationRequested || e is ObjectDisposedException)
            {
                return;
            }
            catch (Exception e)
            {
                Log.Warn($"Accepting a UI connection failed: {e.Message}");
            }
        }
    }

    public Task<bool> PingAsync(int timeoutMilliseconds) => _handler.PingAsync(timeoutMilliseconds);

    /// <summary>
    /// Stops accepting and closes the UI connections; the server channel stays open for the next
    /// listener.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        _statusProvider.OnShutdown -= RaiseShutdown;
        _statusProvider.OnReady -= PingReadyUi;
        _handler.Dispose(killConnections: true);
    }
}

public class LiveAppServiceListenerFactory : IServiceListenerFactory
{
    private readonly IServiceServerCommunicationFactory _server;
    private readonly LogicFactory _logicFactory;

    public LiveAppServiceListenerFactory(IServiceServerCommunicationFactory server, LogicFactory logicFactory)
    {
        _server = server;
        _logicFactory = logicFactory;
    }

    public IServiceListener CreateServiceListener() =>
        new LiveAppServiceListener(_server, _logicFactory.EmpowerLiveAppFactory, _logicFactory.StatusProvider, Client.App.App.DefaultQuitOnConnectionLost);
}
