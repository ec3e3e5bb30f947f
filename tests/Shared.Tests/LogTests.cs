/*
 * Checks the static Log facade in two ways. A level threshold drops lower lines before any target
 * sees them, and the remaining lines reach every target, whether it was added directly or through
 * a CompositeLogger. The second test checks that ConsoleLog with the debug console option writes
 * to the trace listeners.
 */
using Shared.Debug;
using Shared.Debug.Interfaces;

namespace Shared.Tests;

public class LogTests
{
    /// <summary>
    /// Records only the level and message of each line, so a target's output can be compared as a
    /// list of tuples; the timestamp is discarded.
    /// </summary>
    private class ListTarget : ILogTarget
    {
        public readonly List<(LogLevel Level, string Message)> Lines = new();
        public void Log(DateTime time, LogLevel level, string message) => Lines.Add((level, message));
    }

    [Fact]
    public void LinesBelowTheLevelAreDroppedAndTheRestReachEveryTarget()
    {
        var first = new ListTarget();
        var second = new ListTarget();
        var composite = new CompositeLogger(second);
        // Both targets stay registered on the shared static Log after the test, so lines from
        // other tests can reach them; the assertions below keep only messages with the log-test-
        // prefix.
        Shared.Debug.Log.AddTarget(first);
        Shared.Debug.Log.AddTarget(composite);
        // The level is process-wide state, so it is restored in finally even if a logging call
        // throws.
        var previous = Shared.Debug.Log.Level;
        try
        {
            Shared.Debug.Log.Level = Logging.LogLevels.Warn;
            Shared.Debug.Log.Info("log-test-info");
            Shared.Debug.Log.Warn("log-test-warn");
            Shared.Debug.Log.Error("log-test-error");
            Assert.False(Shared.Debug.Log.IsDebugEnabled);
        }
        finally
        {
            Shared.Debug.Log.Level = previous;
        }

        // The second target is reached only through the CompositeLogger, yet it must hold the same
        // two lines, Warn then Error, as the directly added one.
        foreach (var target in new[] { first, second })
        {
            var mine = target.Lines.Where(l => l.Message.StartsWith("log-test-")).ToList();
            Assert.Equal(new[] { (LogLevel.Warn, "log-test-warn"), (LogLevel.Error, "log-test-error") }, mine);
        }
    }

    [Fact]
    public void TheConsoleLogWithTheDebugConsoleOptionWritesToTheDebugConsole()
    {
        var debugConsole = new StringWriter();
        var listener = new System.Diagnostics.TextWriterTraceListener(debugConsole);
        // Debug and Trace share one listener collection, so this listener captures what the debug
        // console option writes; it is removed in finally so later tests don't write into it.
        System.Diagnostics.Trace.Listeners.Add(listener);
        try
        {
            new ConsoleLog(includeTimestamp: false, useDebugConsole: true).Log(DateTime.Now, LogLevel.Info, "log-test-debug-console");
        }
        finally
        {
            System.Diagnostics.Trace.Listeners.Remove(listener);
        }

        Assert.Contains("log-test-debug-console", debugConsole.ToString());
    }
}
