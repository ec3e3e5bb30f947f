using Shared.Debug.Interfaces;

namespace Shared.Debug;

/// <summary>
/// Appends each log line to a file (its folder made if missing), with the UTC timestamp of
/// ConsoleLog and the level in place of its colour.
/// </summary>
public class FileLog : ILogTarget, IDisposable
{
    private readonly StreamWriter _writer;

    public FileLog(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
    }

    public void Log(DateTime time, LogLevel level, string message)
    {
        _writer.WriteLine($"[{time.ToUniversalTime():yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'}] {level} {message}");
    }

    public void Dispose() => _writer.Dispose();
}
