namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>
/// Runs the given action on every device network change until disposed.
/// </summary>
public class NetworkChangeSubscription : INetworkChangeSubscription
{
    private readonly Action _onChange;

    public NetworkChangeSubscription(Action onChange)
    {
        _onChange = onChange;
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public void Dispose()
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }
}
