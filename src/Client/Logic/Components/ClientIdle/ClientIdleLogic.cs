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

    public async Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        var userSecondsIdle = _systemInformationProvider.SystemIdleTime;
        foreach (var sessionLogic in sessionLogics)
        {
            await sessionLogic.EvaluateIdleTimeoutAsync(userSecondsIdle, currentTime).ConfigureAwait(false);
        }
    }
}
