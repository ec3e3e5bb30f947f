/*
 * Makes trace sources that send their events into the process-wide Log, for the JSON-RPC
 * connections that JsonRpcFactory builds. Each source replaces its listeners with one
 * LogTraceListener, which puts the source name in brackets before each event's message and maps
 * the event type to a Log level.
 */
using System.Diagnostics;
using Shared.Debug;

namespace Shared.Communication.Rpc.Factory
{
    /// <summary>
    /// Trace sources whose lines go to Log: errors and warnings at their own level, the rest at
    /// trace level.
    /// </summary>
    public static class LogTraceSourceCreator
    {
        public static TraceSource CreateDefaultTraceSource(string name)
        {
            // SourceLevels.Warning lets only Critical, Error and Warning events through the source
            // switch to the listener.
            var source = new TraceSource(name, SourceLevels.Warning);
            // Clearing drops the default listener that a new TraceSource has, so events go only to
            // Log.
            source.Listeners.Clear();
            source.Listeners.Add(new LogTraceListener(name));
            return source;
        }

        private class LogTraceListener : TraceListener
        {
            public LogTraceListener(string name) : base(name)
            {
            }

            public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? message)
            {
                Write(eventType, $"[{source}] {message}");
            }

            public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? format, params object?[]? args)
            {
                // With no args the format is written as it is, so a plain message that contains
                // braces cannot make string.Format throw; for example, format "x {0}" with args
                // [5] gives "[name] x 5".
                Write(eventType, $"[{source}] " + (args == null || args.Length == 0 ? format : string.Format(format ?? string.Empty, args)));
            }

            public override void Write(string? message) => Log.Trace(message ?? string.Empty);

            public override void WriteLine(string? message) => Log.Trace(message ?? string.Empty);

            /// <summary>
            /// Critical and Error both go to Log.Error; every type other than Warning goes to
            /// Log.Trace.
            /// </summary>
            private static void Write(TraceEventType eventType, string message)
            {
                switch (eventType)
                {
                    case TraceEventType.Critical:
                    case TraceEventType.Error:
                        Log.Error(message);
                        break;
                    case TraceEventType.Warning:
                        Log.Warn(message);
                        break;
                    default:
                        Log.Trace(message);
                        break;
                }
            }
        }
    }
}
