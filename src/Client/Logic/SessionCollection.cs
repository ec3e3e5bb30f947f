/*
 * Keeps the live session objects for profiles, plus three pending-work stores: selections,
 * additions and removals. These stores are drained through the TryDequeue methods.
 * SynchronizeSessions fills them. Profiles without a session are queued as additions. Profiles
 * whose session needs a reload are queued for removal and re-addition, and also for reselection
 * when current. Read-only views are rebuilt on every access from the live list and the queues: a
 * deduplicated profile list, groups keyed by grouping id, and ranked metadata contracts that show
 * one session per group or name. Setting the current session raises OnSessionChanging before the
 * field changes.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Extensions;
using System.Collections.Concurrent;
using Shared.Utilities;
using ProfileGroupInformation = Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts.ProfileGroupInformation;

namespace Shared.Client.Logic;

public class SessionCollection
{
    public readonly List<ISessionLogic> SessionLogics = [];

    /// <summary>
    /// Keyed by ExtractedId, so queuing the same id again replaces the earlier profile and
    /// timestamp; the timestamp decides dequeue order in TryDequeueProfile.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Profile Profile, DateTimeOffset Queued)> _queuedSessionSelections =
        new();

    private readonly
        ConcurrentDictionary<string, (Profile Profile, DateTimeOffset Queued)> _queuedSessionAdditions =
            new();

    /// <summary>
    /// A FIFO of session objects rather than ids, so the same session can be enqueued more than
    /// once, for example by QueueSessionRemoval and SynchronizeSessions.
    /// </summary>
    private readonly ConcurrentQueue<ISessionLogic> _queuedSessionRemovals = new();
    private ISessionLogic? _currentSessionLogic;

    public event Action<ISessionLogic?>? OnSessionChanging;
    public event StartProfileSwitchDelegate? OnStartProfileSwitch;

    public ISessionLogic? CurrentSessionLogic
    {
        get => _currentSessionLogic;
        set
        {
            // Handlers run before the assignment, so they receive the new session as the argument
            // while CurrentSessionLogic still returns the old one.
            OnSessionChanging?.Invoke(value);
            _currentSessionLogic = value;
        }
    }

    /// <summary>
    /// Collapses sessions sharing a group name, or the profile name when ungrouped, into one
    /// representative. The representative is the current session, else the first connected
    /// non-current one, else the first. Ranking puts collective-configured profiles first, since ""
    /// sorts last when descending. Then priority descending, then name ascending, both ignoring
    /// case.
    /// </summary>
    private IEnumerable<ISessionLogic> PrioritizedSessionLogics => SessionLogics
        .GroupBy(x => x.Profile.Grouping?.GroupName ?? x.Profile.Name)
        .Select(x =>
            x.FirstOrDefault(y => y == CurrentSessionLogic) ??
            x.FirstOrDefault(y => GetSessionState(y) == SessionState.Suspended) ??
            x.First())
        .OrderByDescending(profileLogic => profileLogic.Profile.ConfiguringCollective ?? "",
            StringComparer.InvariantCultureIgnoreCase)
        .ThenByDescending(profileLogic => profileLogic.Profile.Priority)
        .ThenBy(profileLogic => profileLogic.Profile.Name, StringComparer.InvariantCultureIgnoreCase);

    public Profile? StartupProfile { get; set; } = default;

    /// <summary>
    /// Includes queued profiles, so a profile that is both live and queued appears once only if
    /// Profile equality matches them.
    /// </summary>
    public List<Profile> Profiles => SessionLogics
        .Select(logic => logic.Profile)
        .Concat(_queuedSessionSelections.Values.Select(x => x.Profile))
        .Concat(_queuedSessionAdditions.Values.Select(x => x.Profile))
        .Distinct()
        .ToList();

    /// <summary>
    /// Built from Profiles, so group members still waiting in the addition or selection queues are
    /// listed too.
    /// </summary>
    public Dictionary<Guid, List<ProfileGroupInformation>> ProfileGroups => Profiles
        .Where(profile => profile.Grouping != null)
        .GroupBy(profile => profile.Grouping!.GroupId)
        .ToDictionary(group => group.Key,
            group => group.Select(profile => new ProfileGroupInformation
            {
                ProfileId = profile.ExtractedId,
                ProfileName = profile.Name,
                Weight = profile.Grouping!.Weight
            }).ToList());

    public IEnumerable<ProfileMetaDataContract> PrioritizedProfileContracts => PrioritizedSessionLogics
        .Select(profileLogic =>
        {
            var profile = profileLogic.Profile;
            return new ProfileMetaDataContract
            {
                Id = profile.ExtractedId,
                Name = profile.Grouping?.GroupName ?? profile.Name,
                State = GetSessionState(profileLogic),
                Server = profile.ControllerUrl.Url.Host,
                Idp = profile.IdentityProvider.Name,
                ConfiguredByAdmin = !string.IsNullOrEmpty(profile.ConfiguringCollective),
                ProfilesInGroup = profile.Grouping != null ? ProfileGroups[profile.Grouping.GroupId] : null
            };
        });

    public Profile? SelectedProfile => CurrentSessionLogic?.Profile;

    private SessionState GetSessionState(ISessionLogic sessionLogic)
    {
        // Active is decided by ExtractedId match with the selected profile; any other session not
        // Disconnected counts as Suspended.
        if (SelectedProfile?.ExtractedId == sessionLogic.Profile.ExtractedId) return SessionState.Active;
        return sessionLogic.ConnectionStatus != ConnectionStatus.Disconnected
            ? SessionState.Suspended
            : SessionState.Idle;
    }

    public void QueueSessionRemoval(Profile profile)
    {
        // Pending selections and additions are dropped first, so a profile removed before it was
        // ever added does not get added later.
        var removedFromSelections = _queuedSessionSelections.TryRemove(profile.ExtractedId, out _);
        var removedFromAdditions = _queuedSessionAdditions.TryRemove(profile.ExtractedId, out _);
        var sessionLogic = SessionLogics.FirstOrDefault(logic => logic.Profile.Equals(profile));
        if (sessionLogic is null)
        {
            // Warns only when the profile was neither queued nor live.
            if (!removedFromSelections && !removedFromAdditions)
                Log.Warn($"The profile attempted to be removed ({profile.ToLogString()}) doesn't exist.");

            return;
        }

        _queuedSessionRemovals.Enqueue(sessionLogic);
    }

    public void QueueSessionSelection(Profile? profile)
    {
        // The switch event fires even for a null profile or a rejected selection.
        OnStartProfileSwitch?.Invoke();
        // A profile already awaiting removal is not selected, so no selection points at a session
        // about to be disposed.
        if (profile is not null && _queuedSessionRemovals.All(logic => !logic.Profile.Equals(profile)))
            _queuedSessionSelections[profile.ExtractedId] = (profile, DateTimeOffset.UtcNow);
    }

    public bool TryDequeueSessionRemoval(out ISessionLogic? session) => _queuedSessionRemovals.TryDequeue(out session);

    public bool TryDequeueSessionAddition(out Profile? profile) => TryDequeueProfile(_queuedSessionAdditions, out profile);

    public bool TryDequeueSessionSelection(out Profile? profile) => TryDequeueProfile(_queuedSessionSelections, out profile);

    public bool HasQueuedSessionSelections() => !_queuedSessionSelections.IsEmpty;

    public bool HasQueuedSessionAdditions() => !_queuedSessionAdditions.IsEmpty;

    public Profile? GetFirstPrioritizedProfile() => GetFirstPrioritizedProfile(StartupProfile);

    public Profile? GetFirstPrioritizedProfile(Profile? currentProfile)
    {
        // Candidates are pending additions plus live sessions, ranked like
        // PrioritizedSessionLogics but without collapsing groups; queued selections are not
        // considered.
        var prioritizedProfiles =
            _queuedSessionAdditions.Values
                .Select(x => x.Profile)
                .Concat(SessionLogics.Select(x => x.Profile))
                .OrderByDescending(profile => profile.ConfiguringCollective ?? "",
                    StringComparer.InvariantCultureIgnoreCase)
                .ThenByDescending(profile => profile.Priority)
                .ThenBy(profile => profile.Name, StringComparer.InvariantCultureIgnoreCase).ToList();

        // A profile's collective identity falls back to its CA fingerprint when no configuring
        // collective is set.
        var currentCollective = currentProfile?.ConfiguringCollective ?? currentProfile?.CaFingerprint;

        // Preference order is same group as currentProfile, then same collective or fingerprint,
        // then the top-ranked profile. Example: ranked [A ungrouped, B in group G] with
        // currentProfile in G yields B.
        return GetCurrentGroupingProfile(prioritizedProfiles, currentProfile) ??
            GetConfigureCollectiveProfile(prioritizedProfiles, currentCollective) ??
            prioritizedProfiles.FirstOrDefault();
    }

    private Profile? GetCurrentGroupingProfile(List<Profile> prioritizedProfiles, Profile? currentProfile) =>
        prioritizedProfiles
            .FirstOrDefault(x => currentProfile?.Grouping != null && x.Grouping?.GroupId == currentProfile.Grouping.GroupId);

    private Profile? GetConfigureCollectiveProfile(List<Profile> prioritizedProfiles, string? currentCollective) =>
        prioritizedProfiles
            .FirstOrDefault(x => currentCollective != null && (x.ConfiguringCollective ?? x.CaFingerprint) == currentCollective);

    public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> sessionLogics)
    {
        if (profile.Grouping is null)
        {
            var isFound = TryGetSessionLogic(profile, out var logic);
            // When not found, the list still holds one null element, so callers must check the
            // return value before using the list.
            sessionLogics = [logic!];
            return isFound;
        }

        // For a grouped profile, every live session with the same GroupId is returned, whether or
        // not the profile itself has a session.
        sessionLogics = SessionLogics
            .Where(logic => profile.Grouping.GroupId == logic.Profile.Grouping?.GroupId)
            .ToList();

        return sessionLogics.Any();
    }

    public bool TryGetSessionLogic(Profile profile, out ISessionLogic? sessionLogic)
    {
        sessionLogic = SessionLogics.Find(otherProfileLogic => otherProfileLogic.Profile.Equals(profile));
        return sessionLogic != null;
    }

    public void UpdateIdentityProvider(IdentityProviders.IdentityProvider provider)
    {
        SelectedProfile?.UpdateIdentityProvider(provider);
    }

    /// <summary>
    /// Overwrites fields of each matching live session's profile in place, without queuing
    /// anything; profiles without a session are only logged.
    /// </summary>
    public void SynchronizeProfilesMetadata(List<Profile> profiles)
    {
        foreach (var profile in profiles)
        {
            if (!TryGetSessionLogic(profile, out var profileLogic) || profileLogic == null)
            {
                Log.Info($"'{profile.Name}' is a new profile, no need to synchronize metadata.");
                continue;
            }

            profileLogic.Profile.CaFingerprint = profile.CaFingerprint;
            profileLogic.Profile.ConfiguringCollective = profile.ConfiguringCollective;
            profileLogic.Profile.Priority = profile.Priority;
            profileLogic.Profile.Grouping = profile.Grouping;
            profileLogic.Profile.Name = profile.Name;
            profileLogic.Profile.ControllerUrl.Spa = profile.ControllerUrl.Spa;
        }
    }

    public void SynchronizeSessions(List<Profile> profiles)
    {
        foreach (var profile in profiles)
        {
            if (!TryGetSessionLogic(profile, out var logic) || logic is null)
            {
                _queuedSessionAdditions[profile.ExtractedId] = (profile, DateTimeOffset.UtcNow);
                continue;
            }

            // A reload rebuilds the session: the old one is queued for removal and the new profile
            // for addition. It is reselected when it is current, so it stays active after the
            // rebuild.
            if (logic.Profile.SessionNeedsReload(profile))
            {
                _queuedSessionRemovals.Enqueue(logic);
                _queuedSessionAdditions[profile.ExtractedId] = (profile, DateTimeOffset.UtcNow);
                if (CurrentSessionLogic?.Profile.Equals(profile) == true)
                    _queuedSessionSelections[profile.ExtractedId] = (profile, DateTimeOffset.UtcNow);
                continue;
            }

            // Otherwise only these four fields are updated in place; unlike
            // SynchronizeProfilesMetadata, Name and ControllerUrl.Spa are kept.
            logic.Profile.CaFingerprint = profile.CaFingerprint;
            logic.Profile.Priority = profile.Priority;
            logic.Profile.ConfiguringCollective = profile.ConfiguringCollective;
            logic.Profile.Grouping = profile.Grouping;
        }
    }

    public async Task ClearSessionsAsync()
    {
        Log.Info("Clearing sessions.");
        // Sessions are disposed one after another in list order, and the list is cleared only
        // after every disposal finishes; the queues are left as they are.
        foreach (var sessionLogic in SessionLogics)
            await sessionLogic.DisposeAsync().ConfigureAwait(false);

        SessionLogics.Clear();
    }

    private static bool TryDequeueProfile(ConcurrentDictionary<string, (Profile Profile, DateTimeOffset Queued)> collection, out Profile? profile)
    {
        // Takes a snapshot and picks the entry with the earliest Queued time; an empty snapshot
        // gives the default pair.
        var selection = collection.ToList().OrderBy(x => x.Value.Queued).FirstOrDefault();
        if (selection.Equals(default(KeyValuePair<string, (Profile Profile, DateTimeOffset Queued)>)))
        {
            profile = null;
            return false;
        }

        profile = selection.Value.Profile;
        // The pair overload removes the entry only if its value still matches, so an entry
        // re-queued meanwhile with a new timestamp stays, though this profile is still returned.
        collection.TryRemove(selection);
        
        return profile is not null;
    }
}
