using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;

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
        // A session that is not signed in (idle or on the sign-in screen) has nothing to sign out
        // of; asking it again every tick would queue a sign-out and its message each time.
        foreach (var sessionLogic in sessionLogics.Where(session => session.ConnectionStatus != ConnectionStatus.Idle))
        {
            await sessionLogic.EvaluateIdleTimeoutAsync(userSecondsIdle, currentTime).ConfigureAwait(false);
        }
    }
}
