/*
 * Tests the shared building blocks. The JSON serializer must round-trip a record and raise
 * FormatException on bad input. ComparableList and ComparableDictionary must compare their
 * contents regardless of order. RetryTimer and RetryTimerIncreasing are checked against fixed
 * timelines, and InternalState transitions are checked against a recording IStateLogic. Each test
 * builds its own objects and shares no state with the others.
 */
using Shared.Base.Types;
using Shared.Utility.Json;

namespace Shared.Tests;

public class FoundationTests
{
    private record Sample(string Name, int Count);

    [Fact]
    public void SerializerRoundTripsAndRefusesBadJsonWithFormatException()
    {
        var sample = Serializer.ToObject<Sample>(Serializer.ToJson(new Sample("a", 2)));
        Assert.Equal(new Sample("a", 2), sample);
        // Both truncated JSON and an array where an object is expected must surface as
        // FormatException, not as a parser-specific exception type.
        Assert.Throws<FormatException>(() => Serializer.ToObject<Sample>("{\"name\": "));
        Assert.Throws<FormatException>(() => Serializer.ToObject<Sample>("[1,2]"));
    }

    [Fact]
    public void ComparableCollectionsAreEqualRegardlessOfOrder()
    {
        // Comparison counts duplicates like a multiset, so "a","b","b" equals "b","a","b" but not
        // "a","a","b".
        Assert.True(new ComparableList(["a", "b", "b"]).Equals(new ComparableList(["b", "a", "b"])));
        Assert.False(new ComparableList(["a", "b", "b"]).Equals(new ComparableList(["a", "a", "b"])));
        // A differing count of the same element is also unequal.
        Assert.False(new ComparableList(["a"]).Equals(new ComparableList(["a", "a"])));

        var first = new ComparableDictionary(new Dictionary<string, object> { ["x"] = new ComparableList(["1", "2"]), ["y"] = "v" });
        var second = new ComparableDictionary(new Dictionary<string, object> { ["y"] = "v", ["x"] = new ComparableList(["2", "1"]) });
        // The values match those of first, but the key differs ("z" against "x"), which is enough
        // to make the dictionaries unequal.
        var other = new ComparableDictionary(new Dictionary<string, object> { ["y"] = "v", ["z"] = new ComparableList(["2", "1"]) });
        // Key order and the order inside nested ComparableList values are both ignored.
        Assert.True(first.Equals(second));
        Assert.False(first.Equals(other));
    }

    [Fact]
    public void RetryTimerTimesOutAfterItsLimitAndRestartsFromThere()
    {
        // Limit of 5, counted from 100: at 104 only 4 have passed, at 105 it times out and
        // counting restarts there, so 109 (4 later) is false and 110 is true.
        var timer = new RetryTimer(5);
        Time start = 100;
        Assert.False(timer.HasTimedOut(start));
        Assert.False(timer.HasTimedOut(104));
        Assert.True(timer.HasTimedOut(105));
        Assert.False(timer.HasTimedOut(109));
        Assert.True(timer.HasTimedOut(110));

        // ForceNeverTimeout holds even 800 past the restart time of 200.
        timer.RestartTimer(200, RetryTimer.Behavior.ForceNeverTimeout);
        Assert.False(timer.HasTimedOut(1000));
        // Inactive reports a timeout at once, even for a time of 0, before the restart time.
        timer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
        Assert.True(timer.HasTimedOut(0));
    }

    [Fact]
    public void RetryTimerIncreasingDoublesItsLimitUpToTheThreshold()
    {
        // The limit doubles after each timeout and is capped at the threshold: 5, 10, 20, then 40
        // capped to 30, then 30 again.
        var timer = new RetryTimerIncreasing(5, 30);
        var now = 0.0;
        Assert.False(timer.HasTimedOut(now));
        var waits = new List<double>();
        var last = now;
        // Time advances in steps of one so each measured gap is exact.
        while (waits.Count < 5)
        {
            now += 1;
            if (timer.HasTimedOut(now))
            {
                waits.Add(now - last);
                last = now;
            }
        }

        Assert.Equal(new double[] { 5, 10, 20, 30, 30 }, waits);
        // A threshold below the initial limit is refused at construction.
        Assert.Throws<InvalidOperationException>(() => new RetryTimerIncreasing(10, 5));
    }

    /// <summary>
    /// Records every prepare and discard call in order, so a test can check which states a
    /// transition touched.
    /// </summary>
    private class Machine : IStateLogic
    {
        public readonly List<string> Calls = new();
        public Task PrepareStateAsync(IInternalState state) { Calls.Add("prepare " + state); return Task.CompletedTask; }
        public Task DiscardStateAsync(IInternalState state) { Calls.Add("discard " + state); return Task.CompletedTask; }
    }

    /// <summary>
    /// Allows only a transition to a state whose name equals allowed.
    /// </summary>
    private class State(Machine machine, string name, string allowed) : InternalState<Machine>(machine)
    {
        protected override bool IsValidTransition(IInternalState newState) => newState.ToString() == allowed;
        public override Task ProcessAsync(Time currentTime) => Task.CompletedTask;
        public override string ToString() => name;
    }

    [Fact]
    public async Task InternalStateRefusesATransitionItDoesNotAllow()
    {
        var machine = new Machine();
        var idle = new State(machine, "idle", "busy");

        // A refused transition must not touch the state logic at all.
        Assert.False(await idle.DoTransitionAsync(new State(machine, "done", "")));
        Assert.Empty(machine.Calls);

        Assert.True(await idle.DoTransitionAsync(new State(machine, "busy", "done")));
        // On an accepted transition the old state is discarded before the new one is prepared.
        Assert.Equal(new[] { "discard idle", "prepare busy" }, machine.Calls);
    }
}
