/*
 * Forwards both address changes and availability changes from the static NetworkChange events to
 * one action, and subscribes in the constructor.
 */
using System.Net.NetworkInformation;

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
        NetworkChange.NetworkAddressChanged += HandleAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += HandleAvailabilityChanged;
    }

    public void Dispose()
    {
        // The static events hold these handlers until they are removed, so Dispose is needed to
        // stop the calls.
        NetworkChange.NetworkAddressChanged -= HandleAddressChanged;
        NetworkChange.NetworkAvailabilityChanged -= HandleAvailabilityChanged;
    }

    private void HandleAddressChanged(object sender, EventArgs e) => _onChange();

    private void HandleAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e) => _onChange();
}
