using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// Reads the user's idle time from the system and hands it to every session.
/// </summary>
public class ClientIdleLogic : IClientIdleLogic
{
    private readonly ISystemInformationProvider _systemInformationProvider;

    public ClientIdleLogic(ISystemInformationProvider systemInformationProvider)
    {
        _systemInformationProvider = systemInformationProvider;
    }

    public Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
    }
}
