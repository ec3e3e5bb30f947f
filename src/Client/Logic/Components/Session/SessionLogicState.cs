/*
 * States of SessionLogic's state machine: idle may only go to logging in, logging in to logged in,
 * logged in to itself or disconnecting, and disconnecting back to idle or logging in. Each
 * ProcessAsync hands the tick to a SessionLogic method, and LoggedInState also derives
 * ConnectionStatus from connected sites, suspend and a connecting timer, notifying SessionLogic on
 * change.
 */
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

public abstract class SessionLogicState(SessionLogic logic, ConnectionStatus connectionStatus = ConnectionStatus.Idle) : InternalState<SessionLogic>(logic)
{
    public ConnectionStatus ConnectionStatus { get; set; } = connectionStatus;
}

internal class IdleState(SessionLogic sessionLogic) : SessionLogicState(sessionLogic, ConnectionStatus.Idle)
{
    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is LoggingInState;
    }

    public override Task ProcessAsync(Time currentTime)
    {
        return Task.CompletedTask;
    }

    public override string ToString()
    {
        return "idle";
    }
}

internal class LoggingInState(SessionLogic sessionLogic) : SessionLogicState(sessionLogic, ConnectionStatus.Idle)
{
    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is LoggedInState;
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessLoggingInAsync(currentTime);
    }

    public override string ToString()
    {
        return "loggingin";
    }
}

internal class LoggedInState : SessionLogicState
{
    /// <summary>
    /// Grace period of connectingTimeout during which the status stays Connecting before falling to
    /// Offline or ReducedConnectivity.
    /// </summary>
    private readonly RetryTimer _connectingRetryTimer;
    private ConnectionStatus _prevConnectionStatus;
    private bool _prevSuspended;

    public LoggedInState(SessionLogic sessionLogic, int connectingTimeout) : base(sessionLogic, ConnectionStatus.Connecting)
    {
        _connectingRetryTimer = new RetryTimer((TimePassed)connectingTimeout, RetryTimer.Behavior.Normal);
        _prevConnectionStatus = ConnectionStatus.Connecting;
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is LoggedInState or DisconnectingState;
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessSubLogicAsync(currentTime);

        // Starts from the last status so it only changes when one of the branches below applies.
        var newConnectionStatus = _prevConnectionStatus;
        var connectedSites = Logic.GetConnectedSites();

        // If we are connected to All what ever the timer is just Connected.
        if (Logic.Status is LogicStatus.Idle &&
            connectedSites is SessionLogic.ConnectedSitesStatus.All)
        {
            newConnectionStatus = ConnectionStatus.Connected;
            _connectingRetryTimer.Reset();
        }
        else
        {
            // Entered when the last status was Connected but not all sites are now, or on the
            // first tick after a suspend ends: the status becomes Connecting and the timer
            // restarts, and if sites stay down past the timeout the next branch takes over.
            if (Logic.IsSuspended is false && (_prevConnectionStatus == ConnectionStatus.Connected || _prevSuspended))
            {
                // We detected suspend of the system or a disconnection, give it a chance to recover async.
                newConnectionStatus = ConnectionStatus.Connecting;
                _connectingRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
            }
            else if (_connectingRetryTimer.HasTimedOut(currentTime) || Logic.IsSuspended)
            {
                _connectingRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
                newConnectionStatus = connectedSites == SessionLogic.ConnectedSitesStatus.None ? ConnectionStatus.Offline : ConnectionStatus.ReducedConnectivity;
            }
        }

        // SessionLogic is told only on a real change, not every tick.
        if (newConnectionStatus != _prevConnectionStatus)
        {
            ConnectionStatus = newConnectionStatus;
            Logic.HandleConnectionStatusChanged();
        }

        _prevConnectionStatus = newConnectionStatus;
        // Remembering suspend lets the next tick after resume take the Connecting branch.
        _prevSuspended = Logic.IsSuspended;
    }

    public override string ToString()
    {
        return "loggedin";
    }
}

internal class DisconnectingState(SessionLogic sessionLogic) : SessionLogicState(sessionLogic, ConnectionStatus.Disconnecting)
{
    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is IdleState or LoggingInState;
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessDisconnectingAsync();
    }

    public override string ToString()
    {
        return "disconnecting";
    }
}
