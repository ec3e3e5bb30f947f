/*
 * Writes log lines in a colour chosen by level, either to the console or to trace listeners, and
 * by default adds a UTC timestamp in front of each line.
 */
using System.Runtime.CompilerServices;
using Shared.Debug.Interfaces;

namespace Shared.Debug;

public class ConsoleLog : ILogTarget
{
    private readonly bool _includeTimestamp;
    private readonly bool _useDebugConsole;

    public ConsoleLog(bool includeTimestamp = true, bool useDebugConsole = false)
    {
        _includeTimestamp = includeTimestamp;
        _useDebugConsole = useDebugConsole;
    }


    /// <summary>
    /// Any level not listed here is shown in gray.
    /// </summary>
    private static ConsoleColor TextColor(LogLevel level)
    {
        switch (level)
        {
            case LogLevel.Debug:
                return ConsoleColor.Cyan;
            case LogLevel.Error:
                return ConsoleColor.Red;
            case LogLevel.Fatal:
                return ConsoleColor.DarkRed;
            case LogLevel.Info:
                return ConsoleColor.White;
            case LogLevel.Warn:
                return ConsoleColor.Yellow;
            default:
                return ConsoleColor.Gray;
        }
    }

    private void SetColor(LogLevel level)
    {
        Console.ForegroundColor = TextColor(level);
    }

    /// <summary>
    /// Synchronized takes a lock on this instance for each call, so two threads sharing one logger
    /// cannot mix one call's colour change with another call's write.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Log(DateTime time, LogLevel level, string output)
    {
        // The colour is set even when the line goes to trace output, and it is not reset
        // afterwards.
        SetColor(level);
        
        // The time is converted to UTC and keeps milliseconds, giving a line of the form
        // "[yyyy-MM-ddTHH:mm:ss.fffZ] message".
        var line = _includeTimestamp ? $"[{time.ToUniversalTime():yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'}] {output}" : output;
        // With useDebugConsole set, the line goes to the debug console instead of the console.
        if (_useDebugConsole)
        {
            System.Diagnostics.Trace.WriteLine(line);
            return;
        }
        
        Console.WriteLine(line);
    }
}
