using System;
using System.Threading.Tasks;

namespace Shared.Client.Service;

/// <summary>
/// The UI side listener of App: serves the UI connections and asks for shutdown when the UI
/// quits.
/// </summary>
public interface IServiceListener : IDisposable
{
    event Action OnShutdown;

    void Start();

    Task<bool> PingAsync(int timeoutMilliseconds);
}

public interface IServiceListenerFactory
{
    IServiceListener CreateServiceListener();
}
