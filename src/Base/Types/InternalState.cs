namespace Shared.Base.Types;

public enum LogicStatus
{
    Idle,
    Working
}

public interface IInternalState
{
    Task ProcessAsync(Time currentTime);
}

/// <summary>
/// The logic that owns the states: it discards the state that is left and prepares the one entered.
/// </summary>
public interface IStateLogic
{
    Task PrepareStateAsync(IInternalState internalState);
    Task DiscardStateAsync(IInternalState internalState);
}

/// <summary>
/// One state of a logic; the current state decides which state may follow it.
/// </summary>
public abstract class InternalState<T>(T logic) : IInternalState where T : IStateLogic
{
    protected T Logic { get; } = logic;

    protected abstract bool IsValidTransition(IInternalState newState);

    public abstract Task ProcessAsync(Time currentTime);

    /// <summary>
    /// False, and nothing changes, when this state does not allow the new one.
    /// </summary>
    public async Task<bool> DoTransitionAsync(IInternalState newState)
    {
        if (!IsValidTransition(newState))
            return false;

        await Logic.DiscardStateAsync(this);
        await Logic.PrepareStateAsync(newState);
        return true;
    }
}
