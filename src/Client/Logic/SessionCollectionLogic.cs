/*
 * Drives the session logics kept in a shared SessionCollection, where a profile resolves to a
 * group of session logics. Each ProcessAsync tick first drains queued removals, then additions,
 * then selections. If nothing is current afterwards, it selects the highest prioritized profile,
 * then runs idle handling over every session and processes only the current one. A switch suspends
 * a logged-in current session, picks a session from the target group under a cancellable token,
 * and raises finish and state events. A failover flagged by MarkFailoverPending becomes
 * FailoverJustCompleted when the switch lands on a different profile.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Exceptions;
using Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Client.Logic;

/// <inheritdoc cref="ISessionCollectionLogic" />
public class SessionCollectionLogic : IAsyncDisposable
{
    private readonly SessionLogicFactory _sessionLogicFactory;
    private readonly SessionCollection _sessionCollection;
    private readonly IClientIdleLogic _idleLogic;
    /// <summary>
    /// Non-null only while a switch is in progress. AbortProfileSelection cancels it and
    /// ProfileSelectionOngoing reads it.
    /// </summary>
    private CancellationTokenSource? _profileSelectionCts;
    /// <summary>
    /// Set externally, checked and cleared at the end of every switch, whether or not the profile
    /// changed.
    /// </summary>
    private bool _failoverPending;
    /// <summary>
    /// Stays true until ClearFailoverJustCompleted is called; no switch resets it.
    /// </summary>
    private bool _failoverJustCompleted;

    public event Action OnSendCurrentState;
    public event FinishProfileSwitchDelegate OnFinishProfileSwitch;
    public event Action<string>? OnProfileSelected;

    private List<ISessionLogic> SessionLogics => _sessionCollection.SessionLogics;
    private ISessionLogic? CurrentSessionLogic
    {
        get => _sessionCollection.CurrentSessionLogic;
        set => _sessionCollection.CurrentSessionLogic = value;
    }

    /// <inheritdoc cref="ISessionCollectionLogic" />
    public SessionCollectionLogic(SessionLogicFactory sessionLogicFactory, SessionCollection sessionCollection, IClientIdleLogic idleLogic)
    {
        _sessionLogicFactory = sessionLogicFactory;
        _sessionCollection = sessionCollection;
        _idleLogic = idleLogic;
    }

    /// <inheritdoc cref="ISessionCollectionLogic" />
    public void MarkFailoverPending() => _failoverPending = true;

    /// <inheritdoc cref="ISessionCollectionLogic" />
    public bool FailoverJustCompleted => _failoverJustCompleted;

    /// <inheritdoc cref="ISessionCollectionLogic" />
    public void ClearFailoverJustCompleted() => _failoverJustCompleted = false;

    /// <inheritdoc cref="ISessionCollectionLogic" />
    public void AbortProfileSelection() => _profileSelectionCts?.Cancel();

    /// <inheritdoc cref="ISessionCollectionLogic" />
    public bool ProfileSelectionOngoing => _profileSelectionCts?.IsCancellationRequested == false ||
                                           _sessionCollection.HasQueuedSessionSelections();

    /// <inheritdoc cref="ISessionCollectionLogic" />
    public bool IsFallbackSession()
    {
        // A grouping weight of zero marks a fallback. A missing session, profile or grouping
        // yields false, because null == 0 is false.
        return CurrentSessionLogic?.Profile?.Grouping?.Weight == 0;
    }

    /// <inheritdoc cref="ISessionCollectionLogic" />
    public DateTimeOffset GetFirstUnavailableAtInGroup()
    {
        // Requires a current session. Returns DateTimeOffset.MinValue when the profile has no
        // group; otherwise it returns the earliest UnavailableAt among the group's sessions.
        var currentProfile = CurrentSessionLogic.Profile;
        return !_sessionCollection.TryGetSessionLogics(currentProfile, out var sessionLogics)
            ? DateTimeOffset.MinValue
            : sessionLogics.Min(s => s.UnavailableAt);
    }

    /// <inheritdoc cref="ISessionCollectionLogic" />
    public async Task<bool> ProcessAsync(Time currentTime)
    {
        // Removals run first. Removing the current session clears it and queues a replacement
        // selection, which the selection loop below handles in the same tick.
        while (_sessionCollection.TryDequeueSessionRemoval(out var session))
        {
            await RemoveSessionAsync(session).ConfigureAwait(false);
        }

        while (_sessionCollection.TryDequeueSessionAddition(out var profile))
        {
            await CreateSessionLogicAsync(profile);
        }

        while (_sessionCollection.TryDequeueSessionSelection(out var profile))
        {
            await ProcessSwitchSessionAsync(currentTime, profile);
        }

        // Covers start-up, or the case where nothing was selected or queued.
        if (CurrentSessionLogic == null)
        {
            var profile = _sessionCollection.GetFirstPrioritizedProfile();
            if (profile != null)
            {
                Log.Info("No current session logic, selecting the highest prioritized profile.");
                await ProcessSwitchSessionAsync(currentTime, profile);
            }
        }

        if (CurrentSessionLogic == null)
        {
            return false;
        }

        // Idle handling sees every session, but only the current one gets a processing pass.
        await _idleLogic.ProcessAsync(currentTime, SessionLogics);
        await CurrentSessionLogic.ProcessAsync(currentTime);

        // True means a current session existed and was processed this tick.
        return true;
    }

    /// <summary>
    /// Runs a full profile switch. Events and failover bookkeeping in the finally block run whether
    /// selection succeeded or was cancelled.
    /// </summary>
    private async Task ProcessSwitchSessionAsync(Time currentTime, Profile profile)
    {
        Log.Info("Switching to " + profile.ToLogString());

        // Created before any await, so an abort requested during suspension or selection is seen
        // by SelectSessionLogicAsync.
        _profileSelectionCts = new CancellationTokenSource();
        OnSendCurrentState?.Invoke();
        // Remembered so the profile change can be detected later and the old session's login
        // actions can be reset on failover.
        var lastSessionLogic = CurrentSessionLogic;
        if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() == true)
        {
            Log.Info("Suspending the previous " + CurrentSessionLogic.Profile.ToLogString());
            // The previous session gets one processing pass right after suspension, before a new
            // session is chosen.
            await CurrentSessionLogic.SuspendAsync(false);
            await CurrentSessionLogic.ProcessAsync(currentTime);
        }

        // Uses the profile's existing group, or creates a session and wraps it as a one-element
        // group.
        var sessionLogics = await FindOrCreateSessionLogicsAsync(profile);
        try
        {
            CurrentSessionLogic = await sessionLogics.SelectSessionLogicAsync(
                    currentTime.ToDateTimeOffset(),
                    _profileSelectionCts.Token);
        }
        catch (OperationCanceledException)
        {
            Log.Info("Profile selection was aborted by user. Keeping the previous profile.");
            // Cancelling with no previous session still ends with a session, chosen at random by
            // weight from the group.
            if (CurrentSessionLogic == null)
            {
                Log.Info("No previous profile. Selecting profile in group.");
                CurrentSessionLogic = sessionLogics.SelectSessionLogicOnWeight(new Random());
            }

            CurrentSessionLogic?.ActionCenter?.ResetLoginActionProcessing();
        }
        finally
        {
            // Disposing and nulling the token makes AbortProfileSelection a no-op.
            // ProfileSelectionOngoing then stays true only if more selections are queued.
            _profileSelectionCts.Dispose();
            _profileSelectionCts = null;

            if (CurrentSessionLogic?.Profile?.ExtractedId != null)
            {
                OnProfileSelected?.Invoke(CurrentSessionLogic.Profile.ExtractedId);
            }

            // Compared by ExtractedId: different session objects whose profiles carry the same id
            // count as unchanged, and both null also counts as unchanged.
            var profileChanged = CurrentSessionLogic?.Profile?.ExtractedId != lastSessionLogic?.Profile?.ExtractedId;

            // On an actual profile change, clear the login error unless it reports an expired license.
            if (profileChanged && CurrentSessionLogic?.IsLicenseExpiredErrorMessage() == false)
            {
                CurrentSessionLogic?.ClearLoginErrorMessage();
            }

            // Example: after MarkFailoverPending, a switch from profile A to B sets
            // FailoverJustCompleted and resets A's login action processing. A switch that stays on
            // A only clears the pending flag.
            if (_failoverPending && profileChanged && CurrentSessionLogic != null)
            {
                _failoverJustCompleted = true;
                lastSessionLogic?.ActionCenter?.ResetLoginActionProcessing();
            }
            _failoverPending = false;

            // when user actively switches profiles, the previous all-site-down-timer is stopped because the timestamp is cleared.
            CurrentSessionLogic?.ResetAllSitesDownTimeStamp();

            OnFinishProfileSwitch?.Invoke();
            OnSendCurrentState?.Invoke();
        }

        // Runs after the events. If selection returned the same session suspended above, it is
        // resumed here.
        if (CurrentSessionLogic?.IsSuspended == true)
        {
            Log.Info("Resuming " + CurrentSessionLogic.Profile.ToLogString() + ".");
            CurrentSessionLogic.Resume();
        }

        Log.Info("Switched to " + (CurrentSessionLogic?.Profile?.ToLogString() ?? "[NO PROFILE]") + ".");
    }

    private async Task<List<ISessionLogic>> FindOrCreateSessionLogicsAsync(Profile profile)
    {
        return _sessionCollection.TryGetSessionLogics(profile, out var sessionLogics)
            ? sessionLogics
            : [await CreateSessionLogicAsync(profile)];
    }

    /// <summary>
    /// Skips a session whose profile already has an entry in the collection.
    /// </summary>
    private void AddSessionLogic(ISessionLogic sessionLogic)
    {
        if (_sessionCollection.TryGetSessionLogic(sessionLogic.Profile, out _))
        {
            return;
        }

        SessionLogics.Add(sessionLogic);
    }

    /// <summary>
    /// Idempotent: an existing session for the profile is returned with a warning instead of
    /// creating a second one.
    /// </summary>
    private async Task<ISessionLogic> CreateSessionLogicAsync(Profile profile)
    {
        if (_sessionCollection.TryGetSessionLogic(profile, out var existedSessionLogic))
        {
            Log.Warn("Session for " + profile.ToLogString() + " already exists ");
            return existedSessionLogic;
        }

        Log.Info("Creating session for " + profile.ToLogString() + ".");
        var sessionLogic = await _sessionLogicFactory.CreateAsync(profile);
        AddSessionLogic(sessionLogic);
        return sessionLogic;
    }

    private async Task RemoveSessionAsync(ISessionLogic session)
    {
        Log.Info("Removing session " + session.Profile.ToLogString() + ".");
        // An unknown session returns early, without disposal or a state event.
        if (!SessionLogics.Remove(session))
        {
            Log.Info("Could not find the session.");
            return;
        }

        if (ReferenceEquals(session, CurrentSessionLogic))
        {
            CurrentSessionLogic = null;
            // The replacement is queued rather than selected here; ProcessAsync's selection loop
            // picks it up.
            _sessionCollection.QueueSessionSelection(_sessionCollection.GetFirstPrioritizedProfile(session.Profile));
        }

        // Disposed only after it is detached from the list and from CurrentSessionLogic.
        await session.DisposeAsync().ConfigureAwait(false);
        OnSendCurrentState?.Invoke();
    }

    /// <inheritdoc cref="ISessionCollectionLogic" />
    public async Task SuspendAsync()
    {
        if (CurrentSessionLogic != null)
        {
            await CurrentSessionLogic.SuspendAsync(false);
        }
    }

    /// <inheritdoc cref="ISessionCollectionLogic" />
    public void Resume()
    {
        CurrentSessionLogic?.Resume();
    }

    /// <inheritdoc cref="ISessionCollectionLogic" />
    public void Logout(bool removeCredentials, ErrorMessage errorMessage = null)
    {
        // OnFinishProfileSwitch is raised on every path, so a waiting switch flow is released even
        // when nothing is logged out.
        if (CurrentSessionLogic?.Profile == null)
        {
            Log.Warn("No session logics found for the current profile.");
            OnFinishProfileSwitch?.Invoke();
            return;
        }

        if (!_sessionCollection.TryGetSessionLogics(CurrentSessionLogic.Profile, out var sessionLogics))
        {
            Log.Warn("No session logics found for the current profile.");
            OnFinishProfileSwitch?.Invoke();
            return;
        }

        // Logs out every logged-in session in the current profile's group, not just the current
        // one.
        foreach (var sessionLogic in sessionLogics.Where(s => s.ConnectionStatus.IsLoggedIn()))
        {
            sessionLogic.Logout(removeCredentials, errorMessage);
        }

        OnFinishProfileSwitch?.Invoke();
    }

    /// <inheritdoc cref="ISessionCollectionLogic" />
    public void PortalBannerShown()
    {
        CurrentSessionLogic?.PortalBannerShown();
    }

    /// <inheritdoc cref="ISessionCollectionLogic" />
    public async Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfiguration)
    {
        // Requires a current session; the callback is passed to it to apply once it handles the
        // configuration change.
        await CurrentSessionLogic.HandleProfileConfigurationChangedAsync(applyProfileConfiguration);
    }

    /// <inheritdoc cref="ISessionCollectionLogic" />
    public async Task RemoveProfileConfigurationUserActionAsync()
    {
        await CurrentSessionLogic.AbortPendingUserActionsAsync(typeof(Components.Ui.ProviderActions.ProfileConfigurationUpdateAction)).ConfigureAwait(false);
    }

    /// <inheritdoc cref="ISessionCollectionLogic" />
    public async ValueTask DisposeAsync()
    {
        // Clears all sessions through the collection; the events and the selection token are left
        // alone.
        await _sessionCollection.ClearSessionsAsync().ConfigureAwait(false);
    }
}
