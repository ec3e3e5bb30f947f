using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>
/// Watches the device network for a signed-in session: address changes and the trusted-network
/// policy that suspends and resumes the session.
/// </summary>
public interface IDeviceNetworkLogic : IDisposable
{
    event Func<Task> OnSuspendAsync;
    event Action OnResume;
    event Action OnIpAddressChange;

    void Initialize();
    Task ProcessAsync(Time currentTime);
    void ResetTimeout();
}

/// <summary>
/// Calls back on a device network change until disposed.
/// </summary>
public interface INetworkChangeSubscription : IDisposable
{
}
