using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// For client types that do not sign out on idle: does nothing.
/// </summary>
public class NullClientIdleLogic : IClientIdleLogic
{
    public Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        return Task.CompletedTask;
    }
}
