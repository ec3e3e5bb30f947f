using System.Diagnostics;
using System.IO.Compression;

namespace Shared.Utility;

public static class Randomizer
{
    public static void Randomize<T>(T[] items) => Random.Shared.Shuffle(items);
}

public static class Filesystem
{
    public static void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public static string CreateTempDirectory() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Zips each file or folder under its entry path and gives the zip's path; a source that does not
    /// exist is left out.
    /// </summary>
    public static string CreateTempZipFromPaths(IEnumerable<(string SourcePath, string EntryPath)> paths)
    {
        var zipPath = Path.Combine(Path.GetTempPath(), $"logs-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip");
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var (source, entry) in paths)
        {
            if (File.Exists(source))
            {
                zip.CreateEntryFromFile(source, entry);
                continue;
            }

            if (!Directory.Exists(source))
                continue;

            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                zip.CreateEntryFromFile(file, Path.Combine(entry, Path.GetRelativePath(source, file)).Replace('\\', '/'));
            }
        }

        return zipPath;
    }
}

public static class ProcessExecution
{
    /// <summary>
    /// Runs the file (or the given start info) and gives what it wrote to its standard output; a run
    /// that outlasts the time-out is killed. The line end after the last line is dropped.
    /// </summary>
    public static string RunProcessAndGetOutput(string filePath, string args, ProcessStartInfo? startInfo, int timeoutMs, bool waitForExit)
    {
        startInfo ??= new ProcessStartInfo(filePath, args);
        startInfo.RedirectStandardOutput = true;
        startInfo.UseShellExecute = false;
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"Could not start '{filePath}'.");
        var output = process.StandardOutput.ReadToEndAsync();
        if (waitForExit && !process.WaitForExit(timeoutMs))
        {
            process.Kill(true);
            throw new TimeoutException($"'{filePath}' did not finish within {timeoutMs} ms.");
        }

        return output.Result?.TrimEnd('\r', '\n');
    }
}
