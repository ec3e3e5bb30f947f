using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class DeviceNetworkLogic : IDeviceNetworkLogic
{
    public event Func<Task> OnSuspendAsync;
    public event Action OnResume;
    public event Action OnIpAddressChange;

    public void Initialize()
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public Task ProcessAsync(Time currentTime)
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public void ResetTimeout()
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }

    public void Dispose()
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }
}
