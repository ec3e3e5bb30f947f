using System.Runtime.CompilerServices;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Session;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Extensions;

public static class SessionLogicExtensions
{
    private static int MINIMUM_SECONDS_BETWEEN_RETRIES = 60;

    /// <summary>
    /// Weighted random pick among profiles that have a grouping and were not already tried under
    /// retryGuid. Example: weights 1 and 3 give the second profile a 3 in 4 chance.
    /// </summary>
    public static ISessionLogic? SelectSessionLogicOnWeight(
        this IReadOnlyCollection<ISessionLogic> sessionLogics, Random random, Guid? retryGuid = null)
    {
        var selectableProfiles = sessionLogics
            .Where(x => x.Profile.Grouping is not null && (!retryGuid.HasValue || x.RetryGuid != retryGuid))
            .ToList();
        
        // When nothing is selectable the first profile is returned, which is null only for an
        // empty collection.
        if (selectableProfiles.Count == 0)
        {
            var profileNames = string.Join(", ", sessionLogics.Select(x => x.Profile.Name));
            Log.Info($"All profiles ({profileNames}) are missing profile grouping. Selecting first.");
            return sessionLogics.FirstOrDefault();
        }

        if (selectableProfiles.Count != sessionLogics.Count)
        {
            var missingGroup = sessionLogics
                .ExceptBy(selectableProfiles.Select(x => x.Profile.ExtractedId), x => x.Profile.ExtractedId)
                .Select(x => x.Profile.Name);

            Log.Warn(
                $"Some profiles ({missingGroup.ToArrayString()}) are missing profile grouping. Disregarding.");
        }

        // Only profiles sharing the earliest UnavailableAt compete, so more recently failed
        // profiles are skipped while any older one remains.
        var selected = selectableProfiles.MinBy(x => x.UnavailableAt);

        var nonSuspendedSessionLogics = selectableProfiles.Where(x => x.UnavailableAt.Equals(selected?.UnavailableAt))
            .ToList();

        var totalWeight = nonSuspendedSessionLogics.Sum(x => x.Profile.Grouping!.Weight);
        // All-zero weights would make NextInt64(0, 0) useless, so the pick falls back to a uniform
        // shuffle.
        if (totalWeight == 0)
        {
            var profilesWithZeroWeight = string.Join(", ", nonSuspendedSessionLogics.Select(x => x.Profile.Name));
            Log.Info($"All selectable profiles ({profilesWithZeroWeight}) have zero weight. Selecting randomly.");
            return nonSuspendedSessionLogics.OrderBy(_ => random.Next()).First();
        }

        // The value lies in [0, totalWeight). Subtracting each weight in turn lands it inside
        // exactly one profile's band; for weights 2 and 5, a draw of 4 picks the second.
        var randomNumber = random.NextInt64(0, totalWeight);

        foreach (var item in nonSuspendedSessionLogics)
        {
            if (randomNumber < item.Profile.Grouping!.Weight)
            {
                selected = item;
                break;
            }

            randomNumber -= item.Profile.Grouping.Weight;
        }

        return selected;
    }

    /// <summary>
    /// Selects the first available profile.
    /// </summary>
    /// <param name="sessionLogics"></param>
    /// <param name="timeNow"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static async Task<ISessionLogic?> SelectSessionLogicAsync(this IReadOnlyCollection<ISessionLogic> sessionLogics,
        DateTimeOffset timeNow, CancellationToken cancellationToken)
    {
        return await SelectSessionLogicAsync(
            sessionLogics,
            timeNow,
            action => new NetworkChangeSubscription(action),
            cancellationToken
        );
    }

    /// <summary>
    /// Loops until a chosen profile reports its controller reachable, switching profiles on failure
    /// and waiting between tries. It only ends on success or cancellation.
    /// </summary>
    public static async Task<ISessionLogic?> SelectSessionLogicAsync(
        this IReadOnlyCollection<ISessionLogic> sessionLogics,
        DateTimeOffset timeNow,
        Func<Action, INetworkChangeSubscription> networkChangeSubscriptionFactory,
        CancellationToken cancellationToken)
    {
        switch (sessionLogics.Count)
        {
            case 0:
                return null;
            case 1:
                return sessionLogics.First();
        }

        var random = new Random();

        // A suspended profile with positive weight whose last failure is more than 60 seconds old
        // is preferred over the weighted pick.
        var sessionLogic = sessionLogics.FirstOrDefault(x =>
            (timeNow - x.UnavailableAt).TotalSeconds > MINIMUM_SECONDS_BETWEEN_RETRIES &&
            x.Profile?.Grouping?.Weight > 0 &&
            x.IsSuspended);

        sessionLogic ??= sessionLogics.SelectSessionLogicOnWeight(random);


        // The retry counter sets the back-off delay, and a network change resets it to zero so the
        // next attempts run without waiting.
        var i = 0;
        // The box lets the callback and the loop share one swappable completion source. A
        // completed source is replaced after each signal so that it fires only once per change.
        var networkChangeSignal = new StrongBox<TaskCompletionSource<bool>>(
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));

        using var subscription = networkChangeSubscriptionFactory(() =>
        {
            i = 0;
            networkChangeSignal.Value.TrySetResult(true);
        });

        var networkIsDown = false;
        var retryGuid = Guid.NewGuid();
        while (true)
        {
            var controllerReachable = await sessionLogic.IsControllerReachable(cancellationToken);
            if (controllerReachable == true)
            {
                break;
            }

            sessionLogic.RetryGuid = retryGuid;
            // The delay is zero for the first sessionLogics.Count attempts, then grows one second
            // per attempt up to 30 seconds. With 3 profiles, attempt 5 waits 2 seconds.
            var delayTask = Task.Delay(Math.Min(Math.Max(0,i - sessionLogics.Count), 30) * 1000, cancellationToken);
            var signalTask = networkChangeSignal.Value.Task;

            if (await Task.WhenAny(delayTask, signalTask) == signalTask)
            {
                networkChangeSignal.Value = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            else
            {
                // When the delay finished first, this surfaces a cancellation that Task.Delay may
                // have observed.
                cancellationToken.ThrowIfCancellationRequested();
            }

            if (controllerReachable == false)
            {
                // Why does this matter? It's about ordering of detection for a failed network.
                // There are three cases we want to handle (and distinguish):
                // 1) The network is down, and we can't connect to any profile.
                // 2) The network is up, but the current profile is down, and we can't connect to it.
                // 3) The network is temporarily down, so we can't connect to *any* profile, including the one we were trying to connect to.
                // Why do we want to distinguish them?
                // We want to prevent cycling through all profiles *again* in the second and third case, and give them another chance.
                // Those are cases where we don't know if the current profile works or not, so we want to give it another chance before switching to another one.

                if (networkIsDown)
                {
                    // Case 3
                    networkIsDown = false;
                    // Resetting UnavailableAt to the minimum makes this profile sort first again
                    // in the weighted pick.
                    sessionLogic.UnavailableAt = DateTimeOffset.MinValue;
                    Log.Info("Network seems recovered. Will give the current profile one more chance.");
                }
                else
                {
                    // Case 2
                    Log.Info($"Failed to connect to profile: {sessionLogic.Profile.Name}");
                    // This ensures one stall profile does not prevent us from making a new connection to the healthy gateway
                    if (sessionLogics.All(s => s.RetryGuid == retryGuid))
                    {
                        Log.Info("All profiles have failed, retrying again.");
                        // A new retry id makes every profile selectable again once all have been
                        // tried in this round.
                        retryGuid = Guid.NewGuid();
                    }

                    sessionLogic = sessionLogics.SelectSessionLogicOnWeight(random, retryGuid);
                }
            }
            else
            {
                // Case 1
                networkIsDown = true;
            }

            i++;
        }

        return sessionLogic;
    }
}
