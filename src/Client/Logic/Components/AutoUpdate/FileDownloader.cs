/*
 * Downloads one update file per call into a destination folder and reports the outcome through two
 * async events. Download checks the folder and takes the file name from the URL, then
 * DownloadFileAsync runs on the thread pool. There, a HEAD request can skip the transfer when the
 * server's ETag equals the last one. An existing file of the same name is moved aside as a backup,
 * the body is streamed to disk and hashed for the log, and on failure the partial file is removed
 * and the backup restored. The _downloading flag keeps one download in flight per instance.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Runtime;
using Shared.Utility.Version;
using Shared.Debug;
using Shared.Exceptions;
using Microsoft.VisualStudio.Threading;

namespace Shared.Client.Logic.Components.AutoUpdate;

public class FileDownloader
{
    /// <summary>
    /// Shared by all instances; its settings are fixed in the static constructor before any request
    /// is sent.
    /// </summary>
    private static readonly HttpClient Client = new HttpClient();
    /// <summary>
    /// Bounds two separate stages: the client timeout covers the request up to its headers, and
    /// WithTimeout covers the body copy. They are separate because ResponseHeadersRead returns
    /// before the body is read.
    /// </summary>
    private static readonly TimeSpan _timeout = TimeSpan.FromMinutes(15.0);
    private readonly string _downloadDestinationPath;
    /// <summary>
    /// Set by Download and cleared on every exit of DownloadFileAsync; while it is true, further
    /// Download calls return without starting anything.
    /// </summary>
    private bool _downloading;

    protected bool UsesTemporaryDirs;

    /// <summary>
    /// ETag of the last completed download, held only in this instance; while it is null, the next
    /// download always does a full GET.
    /// </summary>
    private System.Net.Http.Headers.EntityTagHeaderValue _lastETag;

    /// <summary>
    /// Raised with the file path, the forceUpdate flag given to Download, and true when the
    /// transfer was skipped because the ETag matched.
    /// </summary>
    public event Func<string, bool, bool, Task> OnDownloadCompletedAsync;

    public event Func<Exception, Task> OnDownloadErroredAsync;

    public FileDownloader(string downloadDestinationPath)
    {
        _downloadDestinationPath = downloadDestinationPath;
    }

    // The one client of the process is set up once: it refuses changes after its first request.
    static FileDownloader()
    {
        // Upper bound, in bytes, on response content the client will buffer.
        Client.MaxResponseContentBufferSize = 450000000L;
        Client.Timeout = _timeout;
        
        var applicationVersion = "";
        if (ApplicationVersion.Current() != null)
        {
            // Header values must be ASCII, so runs of non-ASCII characters are removed from the
            // version; with no current version the header carries an empty one.
            applicationVersion = Regex.Replace(ApplicationVersion.Current()?.Version, @"[^\u0000-\u007F]+", string.Empty);
        }
        var productVersion = new System.Net.Http.Headers.ProductHeaderValue("EvsatixClient", applicationVersion);
        Client.DefaultRequestHeaders.UserAgent.Add(
            new System.Net.Http.Headers.ProductInfoHeaderValue(productVersion));

    }

    /// <summary>
    /// Client are running as root, so we need to update the folder permissions so the UI can
    /// access both download path (update files) and settings path (persist last used ETag)
    /// </summary>
    /// <param name="path"></param>
    public virtual void SetFolderPermission(string path)
    {
        // Default no-operation implementation.
    }

    protected virtual void DownloadFile(string url, string filePath, bool forceUpdate)
    {
        // Not awaited: Download returns before the transfer starts, and the result arrives only
        // through the two events.
        Task.Run(() => DownloadFileAsync(url, filePath, forceUpdate));
    }

    protected virtual async Task DownloadFileAsync(string url, string filePath, bool forceUpdate)
    {
        if (filePath == null) return;
        string previousFilePath = null;
        var fileCreated = false;
        try
        {
            if (_lastETag != null)
            {
                // lets download the file headers only, to check if that matches our previous downloaded file
                Shared.Debug.Log.Info($"We already have a file with ETag: {_lastETag}. Downloading file headers only to compare tags.");
                using var response = await Client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
                // A response without an ETag never equals the stored one, so the full download
                // follows.
                if (_lastETag.Equals(response.Headers.ETag))
                {
                    Debug.Log.Info($"File with same ETag already exists. Skip download but re-trigger update logic.");
                    // Cleared before the event is raised, so a handler may start another download.
                    _downloading = false;
                    await AsyncEvent.InvokeAsync(OnDownloadCompletedAsync, filePath, forceUpdate, true);
                    return;
                }
            }
            if (File.Exists(filePath))
            {
                Debug.Log.Info($"Same update file exists. Backing it up in case the new download fails.");
                // For example, setup.msi is moved to setup.msi_backup, replacing any older backup.
                // This frees the name so the new file can be created with CreateNew.
                previousFilePath = filePath + "_backup";
                File.Delete(previousFilePath);
                File.Move(filePath, previousFilePath);
            }

            using (var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(
                        $"Download failed with status code '{(int)response.StatusCode} {response.StatusCode}'.");
                }

                // Set before the file is opened, so the error path deletes whatever part of it was
                // written.
                fileCreated = true;
                await using (var fs = new FileStream(filePath, FileMode.CreateNew))
                {
                    await response.Content.CopyToAsync(fs).WithTimeout(_timeout);

                    // Stored only after the body is fully written, so a broken transfer never
                    // makes the next call skip.
                    _lastETag = response.Headers.ETag;
                }
            }

            var fileInfo = new FileInfo(filePath);
            var size = fileInfo.Length;

            await using (var fs = new FileStream(filePath, FileMode.Open))
            await using (var bs = new BufferedStream(fs))
            {
                using (var sha256 = SHA256.Create())
                {
                    // Hashed only for the log: the 32 bytes become 64 lowercase hex characters,
                    // and nothing compares them.
                    var hash = await sha256.ComputeHashAsync(bs);
                    var sb = new StringBuilder(2 * hash.Length);
                    foreach (var b in hash)
                        sb.AppendFormat("{0:x2}", b);

                    Debug.Log.Info($"Download completed, file is in '{filePath}'. filesize: {size} sha256: {sb}");
                }
            }
            await AsyncEvent.InvokeAsync(OnDownloadCompletedAsync, filePath, forceUpdate, false);

            // The backup is dropped only after the completion handlers have run.
            if (previousFilePath != null)
            {
                File.Delete(previousFilePath);
            }
        }
        catch (Exception ex)
        {
            _downloading = false;
            // The file of this ETag is gone or replaced again, so the next attempt downloads anew.
            _lastETag = null;
            Debug.Log.Error($"Error during file download. {ex}");

            try
            {
                // A failure before the download began (the HEAD check) leaves the earlier file.
                if (fileCreated) File.Delete(filePath);
                if (previousFilePath != null)
                {
                    // Puts the earlier file back under its own name, so a previous good download
                    // survives the failure.
                    File.Move(previousFilePath, filePath);
                }
                else if (UsesTemporaryDirs)
                {
                    // With no backup to restore, a temporary destination folder is removed as
                    // well. Any failure in this cleanup only logs a warning.
                    Directory.Delete(_downloadDestinationPath);
                }
            }
            catch (Exception deleteEx)
            {
                Debug.Log.Warn(
                    $"Failed to delete failed download in {filePath}. {deleteEx.Message}");
            }
            
            await AsyncEvent.InvokeAsync(OnDownloadErroredAsync, ex).ConfigureAwait(false);
        }

        // Also reached after the error path; the ETag skip path returns earlier, having cleared
        // the flag itself.
        _downloading = false;
    }

    public void Download(string url, bool forceUpdate)
    {
        if (_downloading)
        {
            Debug.Log.Warn($"New url is queued while download in progress.");
            return;
        }

        _downloading = true;

        var filePath = _downloadDestinationPath;

        // The destination is the folder the file is downloaded into.
        var parentDir = new DirectoryInfo(filePath);

        if (parentDir == null)
        {
            Debug.Log.Error("Failed to get parent directory for download path: " + filePath);
            _downloading = false;
            return;
        }

        if (!parentDir.Exists)
        {
            // A newly created folder gets its permissions adjusted through the overridable hook.
            parentDir.Create();
            SetFolderPermission(parentDir.FullName);
        }

        // The name is the last segment of the URL path: a path of /files/setup.msi gives setup.msi
        // whatever query follows. A path ending in "/" or a relative URL gives no name, and the
        // call is abandoned.
        var fileName = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? Path.GetFileName(uri.LocalPath) : null;
        if (string.IsNullOrWhiteSpace(fileName))
        {
            Debug.Log.Error($"Download url doesn't contain a filename: '{url}'");
            _downloading = false;
            return;
        }

        filePath = Path.Combine(filePath, fileName);

        Debug.Log.Info($"Starting package download to '{filePath}' from '{url}'.");
        DownloadFile(url, filePath, forceUpdate);
    }

    /// <summary>
    ///     Wipes the cache, forcing re-download on next try
    /// </summary>
    public void ClearCache()
    {
        // The next Download then does a full GET, even if the server's ETag is unchanged.
        _lastETag = null;
    }
}
