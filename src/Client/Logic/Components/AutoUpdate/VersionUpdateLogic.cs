/*
 * Drives a client update from a download URL to an installable file and reports each stage through
 * UpdateStateChangedAsync. TriggerVersionUpdateAsync asks the OnTriggerUpdate hook, announces
 * Downloading and hands the URL to the FileDownloader, whose events the constructor subscribed to.
 * On completion the file is checked by VerifyInstaller, passed to OnDownloadComplete and recorded
 * as pending in settings. It is then installed at once through the abstract StartUpdatingAsync or
 * offered through a Complete result, and any failure on this path is published as an Error state.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.Logic.Components.AutoUpdate;

public abstract class VersionUpdateLogic : IVersionUpdateLogic
{
    private readonly FileDownloader _fileDownloader;
    protected readonly ISettingsManager SettingsManager;
    protected readonly string InstallerDownloadTempPath;

    protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath) : this(settingsManager, installerDownloadTempPath, new FileDownloader(installerDownloadTempPath))
    {
    }

    protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath, FileDownloader fileDownloader)
    {
        InstallerDownloadTempPath = installerDownloadTempPath;
        SettingsManager = settingsManager;
        _fileDownloader = fileDownloader;

        // Subscribed once per instance; a downloader shared by several instances would call each
        // of them.
        _fileDownloader.OnDownloadCompletedAsync += HandleOnDownloadCompletedAsync;
        _fileDownloader.OnDownloadErroredAsync += HandleOnDownloadErrorAsync;
    }

    public event Func<UpdateClientResult, Task> UpdateStateChangedAsync;

    private async Task HandleOnDownloadCompletedAsync(string filePath, bool forceUpdate, bool cachedFile)
    {
        // A skipped download reports the path of the earlier file. It is rebuilt under
        // InstallerDownloadTempPath from its name, so a path ending in setup.msi resolves to
        // setup.msi inside InstallerDownloadTempPath.
        var actualInstallerFilepath = cachedFile ? Path.Combine(InstallerDownloadTempPath, Path.GetFileName(filePath)) : filePath;
        if (!VerifyInstaller(actualInstallerFilepath))
        {
            Log.Warn("Installer was downloaded but not verified");
            try
            {
                // A file that fails verification is removed so it cannot be installed later; a
                // missing folder is ignored.
                File.Delete(actualInstallerFilepath);
            }
            catch (DirectoryNotFoundException)
            {
                // ignored
            }
            
            await AsyncEvent
                .InvokeAsync(UpdateStateChangedAsync,
                    new UpdateClientResult(UpdateClientState.Error)).ConfigureAwait(false);
            return;
        }
        Log.Info($"Package download finished to '{actualInstallerFilepath}'");
        try
        {
            // Call child implementations if they wish to save the file elsewhere
            OnDownloadComplete(actualInstallerFilepath);
        }
        catch (Exception e)
        {
            Log.Error($"Saving the downloaded installer failed. {e.Message}");
            // The pending-update flag stays unset when saving fails.
            await HandleOnDownloadErrorAsync(e).ConfigureAwait(false);
            return;
        }

        // Recorded before any install starts, so HasPendingVersionUpdate reports it from settings.
        SettingsManager.HasPendingVersionUpdate = true;

        if (forceUpdate)
        {
            var (success, error) = await StartUpdatingAsync();
            if (!success)
            {
                Log.Error(error?.Message ?? "Automatic software upgrade failed.");
                await AsyncEvent
                    .InvokeAsync(UpdateStateChangedAsync,
                        new UpdateClientResult(UpdateClientState.Error)).ConfigureAwait(false);
            }
        }
        else
        {
            // Hands StartUpdatingAsync to the handlers with no update link, leaving the moment of
            // installation to them.
            await AsyncEvent.InvokeAsync(UpdateStateChangedAsync,
                    new UpdateClientResult(StartUpdatingAsync, null))
                .ConfigureAwait(false);
        }
    }

    protected virtual bool OnTriggerUpdate(string url)
    {
        return true;
    }

    protected virtual void OnDownloadComplete(string filePath)
    {
    }

    protected virtual bool VerifyInstaller(string filePath)
    {
        return true;
    }
    
    public async Task<bool> TriggerVersionUpdateAsync(string url, bool forceUpdate)
    {
        if (!OnTriggerUpdate(url))
        {
            return false;
        }

        // Downloading is published before Download, which may still return without starting when a
        // download is already running. A true result means only that the request was passed on.
        await AsyncEvent
            .InvokeAsync(UpdateStateChangedAsync,
                new UpdateClientResult(UpdateClientState.Downloading)).ConfigureAwait(false);
        _fileDownloader.Download(url, forceUpdate);
        return true;
    }

    private async Task HandleOnDownloadErrorAsync(Exception exception)
    {
        await AsyncEvent
            .InvokeAsync(UpdateStateChangedAsync,
                new UpdateClientResult(UpdateClientState.Error)).ConfigureAwait(false);
    }

    public abstract Task<(bool success, Ui.Types.ErrorMessage error)> StartUpdatingAsync();

    public bool HasPendingVersionUpdate()
    {
        return SettingsManager.HasPendingVersionUpdate;
    }
}
