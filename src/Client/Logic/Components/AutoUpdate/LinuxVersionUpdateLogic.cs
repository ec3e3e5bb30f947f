/*
 * Keeps the path of a downloaded client update and starts it on request, as a separate process the
 * client does not wait for. OnDownloadComplete records the path in memory; after a restart that
 * path is gone, so PendingInstaller finds the file again from the update folder while the settings
 * still mark an update as pending. StartUpdatingAsync runs a ".sh" file through /bin/sh and any
 * other file directly, after adding the owner's execute bit. A successful start clears both the
 * remembered path and the pending flag; a failure clears neither.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Downloads a client update into the update folder and, when asked, starts it: a ".sh" file
/// with /bin/sh, any other file made executable and started directly. The client does not wait
/// for it.
/// </summary>
public class LinuxVersionUpdateLogic : VersionUpdateLogic
{
    /// <summary>
    /// Set only by OnDownloadComplete and reset to null after a successful start; null after a
    /// restart until PendingInstaller looks in the folder.
    /// </summary>
    private string _installer;

    public LinuxVersionUpdateLogic(ISettingsManager settingsManager, string updateFolder)
        : base(settingsManager, updateFolder)
    {
    }

    protected override void OnDownloadComplete(string filePath)
    {
        _installer = filePath;
    }

    /// <summary>
    /// After a restart the pending update is the newest file in the update folder.
    /// </summary>
    private string PendingInstaller()
    {
        // The folder is only searched when no path is remembered, the settings still say an update
        // is pending and the folder exists; otherwise the remembered path, possibly null, is
        // returned.
        if (_installer != null || !SettingsManager.HasPendingVersionUpdate || !Directory.Exists(InstallerDownloadTempPath))
        {
            return _installer;
        }

        // Files ending in "_backup" are skipped and the most recently written file wins; an empty
        // folder gives null, which StartUpdatingAsync reports as no update downloaded.
        return new DirectoryInfo(InstallerDownloadTempPath).GetFiles()
            .Where(file => !file.Name.EndsWith("_backup"))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .FirstOrDefault()?.FullName;
    }

    public override Task<(bool success, ErrorMessage error)> StartUpdatingAsync()
    {
        var installer = PendingInstaller();
        if (installer == null || !File.Exists(installer))
        {
            return Task.FromResult<(bool, ErrorMessage)>((false, new ErrorMessage("No client update has been downloaded.")));
        }

        try
        {
            ProcessStartInfo startInfo;
            // The match ignores case, so "Update.SH" also goes through /bin/sh; the path is quoted
            // so a folder name with spaces stays one argument.
            if (installer.EndsWith(".sh", StringComparison.OrdinalIgnoreCase))
            {
                startInfo = new ProcessStartInfo("/bin/sh", $"\"{installer}\"");
            }
            else
            {
                // The current mode is kept and only the owner's execute bit is added; the Windows
                // check keeps SetUnixFileMode from running where it is not supported.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(installer, File.GetUnixFileMode(installer) | UnixFileMode.UserExecute);
                startInfo = new ProcessStartInfo(installer);
            }

            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = InstallerDownloadTempPath;
            // Disposing frees only the Process object; the started update keeps running and is not
            // awaited.
            using var process = Process.Start(startInfo);
            Log.Info($"Client update '{installer}' started.");
            // Cleared only after the process has started, so a failed start leaves the update
            // pending for a later attempt.
            SettingsManager.HasPendingVersionUpdate = false;
            _installer = null;
            return Task.FromResult<(bool, ErrorMessage)>((true, null));
        }
        catch (Exception e)
        {
            Log.Error($"Client update '{installer}' could not be started. {e.Message}");
            return Task.FromResult<(bool, ErrorMessage)>((false, new ErrorMessage($"The client update could not be started: {e.Message}")));
        }
    }
}
