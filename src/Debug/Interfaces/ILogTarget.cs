namespace Shared.Debug.Interfaces;

/// <summary>
/// A place the log lines go to; Log hands each line that passes its level to every target.
/// </summary>
public interface ILogTarget
{
    void Log(DateTime time, LogLevel level, string message);
}
