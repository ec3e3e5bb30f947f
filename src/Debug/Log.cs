using Shared.Debug.Interfaces;

namespace Shared.Debug;

/// <summary>
/// From the most verbose to the quietest: a line is written when its level is at or above Log.Level.
/// </summary>
public enum LogLevel
{
    Dump,
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    Fatal
}

public static class Logging
{
    public static class LogLevels
    {
        public const LogLevel Dump = LogLevel.Dump;
        public const LogLevel Trace = LogLevel.Trace;
        public const LogLevel Debug = LogLevel.Debug;
        public const LogLevel Info = LogLevel.Info;
        public const LogLevel Warn = LogLevel.Warn;
        public const LogLevel Error = LogLevel.Error;
        public const LogLevel Fatal = LogLevel.Fatal;
    }
}

/// <summary>
/// The process-wide log: each line below Level is dropped, the rest go to every added target.
/// </summary>
public static class Log
{
    private static readonly CompositeLogger Targets = new();

    public static LogLevel Level { get; set; } = LogLevel.Debug;

    public static bool IsDebugEnabled => Level <= LogLevel.Debug;

    public static void AddTarget(ILogTarget target)
    {
        lock (Targets)
        {
            Targets.Add(target);
        }
    }

    public static void RemoveTarget(ILogTarget target)
    {
        lock (Targets)
        {
            Targets.Remove(target);
        }
    }

    public static void Dump(string message) => Write(LogLevel.Dump, message);
    public static void Trace(string message) => Write(LogLevel.Trace, message);
    public static void Debug(string message) => Write(LogLevel.Debug, message);
    public static void Info(string message) => Write(LogLevel.Info, message);
    public static void Warn(string message) => Write(LogLevel.Warn, message);
    public static void Error(string message) => Write(LogLevel.Error, message);
    public static void Fatal(string message) => Write(LogLevel.Fatal, message);

    private static void Write(LogLevel level, string message)
    {
        if (level < Level)
            return;

        lock (Targets)
        {
            Targets.Log(DateTime.UtcNow, level, message);
        }
    }
}
