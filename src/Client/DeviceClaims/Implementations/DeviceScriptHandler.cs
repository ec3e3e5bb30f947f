/*
 * Manages device scripts in the scripts folder given by ISettingsManager. CheckScripts records
 * each script's expected SHA-256 by name and splits scripts into those whose local file matches
 * and those to download, deleting stale files. SaveScriptsAsync writes the downloads, reads each
 * back and checks length, bytes and the recorded checksum, deleting any that differ. Verified
 * files stay open read-only with FileShare.Read in _lockedFiles until CleanUp.
 * RunDeviceScriptAsync runs a script, through its extension handler if one is registered.
 * CheckScripts runs before SaveScriptsAsync, or no checksum is known and every saved script is
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;
using Shared.Utility;

namespace Shared.Client.DeviceClaims.Implementations;

public class DeviceScriptHandler : Interfaces.IDeviceScriptHandler
{
    private readonly ISettingsManager _settingsManager;
    /// <summary>
    /// Keys come from each handler's Extension; RunDeviceScriptAsync looks up the lowercased result
    /// of Path.GetExtension, which includes the dot, so keys need that form to match.
    /// </summary>
    private readonly Dictionary<string, ScriptExtensionHandler> _extensionHandlers;

    /// <summary>
    /// Open read streams that keep verified scripts from being written or deleted by others; filled
    /// by CheckScripts and SaveScriptsAsync, emptied by CleanUp.
    /// </summary>
    private readonly List<FileStream> _lockedFiles = new();
    /// <summary>
    /// Expected SHA-256 hex per script name, kept from CheckScripts for the check in
    /// SaveScriptsAsync; a later entry with the same name overwrites an earlier one.
    /// </summary>
    private readonly Dictionary<string, string> _checksums = new();

    public DeviceScriptHandler(ISettingsManager settingsManager, List<ScriptExtensionHandler> extensionHandlers = null)
    {
        _settingsManager = settingsManager;
        _extensionHandlers = new Dictionary<string, ScriptExtensionHandler>();
        foreach (var handler in extensionHandlers ?? new List<ScriptExtensionHandler>())
        {
            // Dictionary.Add throws ArgumentException if two handlers share an extension.
            _extensionHandlers.Add(handler.Extension, handler);
        }
    }

    public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist)
    {
        var scriptsToDownload = new Dictionary<string, string>();
        scriptsAlreadyExist = new Dictionary<string, string>();
        foreach (var scriptChecksum in scriptChecksums)
        {
            // Stored before the path check, so the checksum of a skipped script is still
            // remembered.
            _checksums[scriptChecksum.Name] = scriptChecksum.ChecksumSha256;
            if (!TryGetScriptPath(scriptChecksum.Filename, out string filePath))
            {
                Log.Warn($"Device script file name '{scriptChecksum.Filename}' does not resolve inside the scripts folder. Skipping it.");
                continue;
            }
            if (File.Exists(filePath))
            {
                // The stream stays open when the hash matches, holding the file until CleanUp; on
                // mismatch it is closed first so File.Delete can remove the file.
                var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                _lockedFiles.Add(fs);
                if (CalculateHashAndCompare(fs, scriptChecksum.ChecksumSha256))
                {
                    scriptsAlreadyExist.Add(scriptChecksum.Name, filePath);
                    continue;
                }

                Log.Warn($"Checksum of local file '{scriptChecksum.Filename}' is invalid - trigger re-download");
                _lockedFiles.Remove(fs);
                fs.Close();
                // Deleted, so it cannot run if the download does not bring it again.
                File.Delete(filePath);
            }
            // Both a missing file and a deleted mismatching file land here, mapped to the path the
            // download should be written to.
            scriptsToDownload.Add(scriptChecksum.Name, filePath);
        }

        return scriptsToDownload;
    }

    /// <summary>
    /// Example: with ScriptsPath "/opt/scripts", "a.sh" resolves to "/opt/scripts/a.sh" and passes,
    /// while "../x" resolves outside the prefix and fails. A name resolving to the folder itself
    /// fails the length check. An empty ScriptsPath uses the current directory as base. The out
    /// path is the plain Path.Combine result, not the full path.
    /// </summary>
    private bool TryGetScriptPath(string filename, out string filePath)
    {
        var scriptsPath = _settingsManager.ScriptsPath;
        filePath = Path.Combine(scriptsPath, filename);
        var baseFull = Path.GetFullPath(string.IsNullOrEmpty(scriptsPath) ? "." : scriptsPath);
        var fullPath = Path.GetFullPath(Path.Combine(baseFull, filename));
        var prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(prefix, StringComparison.Ordinal) && fullPath.Length > prefix.Length;
    }

    /// <summary>
    /// Expects a hex string of even length: each pair of characters becomes one byte, e.g. "0aff"
    /// gives 0x0A, 0xFF.
    /// </summary>
    private static bool CalculateHashAndCompare(FileStream fileStream, string scriptChecksum)
    {
        using var sha256 = SHA256.Create();
        byte[] expectedChecksum = Enumerable.Range(0, scriptChecksum.Length)
            .Where(x => x % 2 == 0)
            .Select(x => Convert.ToByte(scriptChecksum.Substring(x, 2), 16))
            .ToArray();
        // ComputeHash reads from the stream's current position to its end, so the stream must be
        // at its start.
        return sha256.ComputeHash(fileStream).SequenceEqual(expectedChecksum);
    }

    /// <summary>
    /// Runs on the thread pool, and a null list is treated as empty. The returned task faults if
    /// the download task faults or if an IO or other system exception occurs; in the exception
    /// cases it logs a warning first.
    /// </summary>
    public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask)
    {
        return Task.Run(async () =>
        {
            try
            {
                var scripts = await downloadTask.ConfigureAwait(false);
                foreach (var deviceScript in scripts ?? new List<DeviceScriptFileContract>())
                {
                    if (!TryGetScriptPath(deviceScript.Filename, out var filePath))
                    {
                        Log.Warn($"Device script '{deviceScript.Name}' has a file name outside the scripts folder. Skipping it.");
                        continue;
                    }
                    Log.Info($"Saving device script '{deviceScript.Name}' to '{filePath}'.");

                    // Creates the folder before each write in case it does not exist yet.
                    Filesystem.CreateDirectory(_settingsManager.ScriptsPath);
                    await File.WriteAllBytesAsync(filePath, deviceScript.File);
                    SetFilePermissions(filePath);

                    // Reopened with FileShare.Read right after writing, so no other process can
                    // write the file while the checks below run or until CleanUp.
                    var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    _lockedFiles.Add(fileStream);

                    // Three checks in order: length, exact bytes, then the SHA-256 recorded by
                    // CheckScripts; a failing file is closed, dropped from the locked list and
                    // deleted.
                    if (fileStream.Length != deviceScript.File.Length)
                    {
                        Log.Warn($"Device script '{deviceScript.Name}' is tampered before execution. Skipping it.");
                        fileStream.Dispose();
                        _lockedFiles.Remove(fileStream);
                        File.Delete(filePath);
                        continue;
                    }

                    var readFile = new byte[fileStream.Length];
                    await fileStream.ReadExactlyAsync(readFile, 0, (int)fileStream.Length);
                    if (!readFile.SequenceEqual(deviceScript.File))
                    {
                        Log.Warn($"Device script '{deviceScript.Name}' is tampered before execution. Skipping it.");
                        fileStream.Dispose();
                        _lockedFiles.Remove(fileStream);
                        File.Delete(filePath);
                        continue;
                    }

                    // Rewinds after the full read; otherwise the hash would cover no bytes.
                    fileStream.Position = 0;
                    // A script name that CheckScripts never saw has no checksum and is rejected.
                    if (!_checksums.TryGetValue(deviceScript.Name, out var checksum) || !CalculateHashAndCompare(fileStream, checksum))
                    {
                        Log.Warn($"Device script '{deviceScript.Name}' does not match its checksum. Skipping it.");
                        fileStream.Dispose();
                        _lockedFiles.Remove(fileStream);
                        File.Delete(filePath);
                        continue;
                    }
                }
            }
            catch (IOException e)
            {
                Log.Warn($"Error during saving scripts. {e.Message}");
                throw;
            }
            catch (SystemException e)
            {
                Log.Warn($"Error during saving scripts. {e.Message}");
                throw;
            }
        });
    }

    protected virtual void SetFilePermissions(string filePath)
    {
    }

    /// <summary>
    /// Started as a long-running task, with the token only affecting scheduling before the delegate
    /// starts. The path comes from scriptDownloadTask. A missing file or any exception, including
    /// one from that task, gives null.
    /// </summary>
    public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout, CancellationToken cancellationToken)
    {
        return Task.Factory.StartNew(async () =>
        {
            try
            {
                var filePath = await scriptDownloadTask.ConfigureAwait(false);
                if (!File.Exists(filePath))
                {
                    Log.Warn($"Script file '{filePath}' doesn't exist.");
                    return null;
                }

                var extension = Path.GetExtension(filePath).ToLowerInvariant();
                ProcessStartInfo startInfo = null;
                if (_extensionHandlers.TryGetValue(extension, out var handler))
                {
                    // Without a handler for the extension, startInfo stays null and
                    // ProcessExecution receives only the path and arguments.
                    startInfo = handler.CreateProcessInfo(filePath, args);
                }

                return ProcessExecution.RunProcessAndGetOutput(filePath, args, startInfo, timeout, waitForExit: true);
            }
            catch (Exception e)
            {
                Log.Error($"Unexpected error while running device script. {e}");
            }

            return null;
        }, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// Closing the streams releases the files so they can be changed or deleted again.
    /// </summary>
    public void CleanUp()
    {
        foreach (var fileStream in _lockedFiles)
        {
            fileStream.Dispose();
        }
        _lockedFiles.Clear();
    }
}
