/*
 * Passes each log entry to every target in its list, in list order, and on disposal disposes only
 * those targets that implement IDisposable.
 */
using Shared.Debug.Interfaces;

namespace Shared.Debug;

public class CompositeLogger : ILogTarget, IDisposable
{
    private readonly IList<ILogTarget> _loggers;

    public CompositeLogger(params ILogTarget[] logTargets)
    {
        // Null targets given to the constructor are dropped, so Log can call each entry without a
        // null check.
        _loggers = logTargets.Where(logTarget => logTarget != null).ToList();
    }

    public void Log(DateTime time, LogLevel level, string message)
    {
        foreach (var logger in _loggers)
        {
            logger.Log(time, level, message);
        }
    }

    public void Dispose()
    {
        foreach (var logger in _loggers)
        {
            if (logger is not IDisposable disposable)
                continue;
            
            disposable.Dispose();
        }
    }

    public void Add(ILogTarget logger)
    {
        _loggers.Add(logger);
    }

    public void Remove(ILogTarget logger)
    {
        _loggers.Remove(logger);
    }
}
