/*
 * Answers device-claim queries about files and processes on the local machine. Every file query
 * first rewrites the path: a leading "~/" becomes the user profile folder, and each %NAME% token
 * is expanded through Environment.ExpandEnvironmentVariables. The result is then read from
 * FileInfo or FileVersionInfo. Process queries use the names of running processes. Service and
 * registry queries return false, an empty list or null, and are virtual so subclasses can replace
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Shared.Base.Types;
using Shared.Utility;

namespace Shared.Client.DeviceClaims.Implementations;

public class DefaultOnDemandClaimProvider : Interfaces.IOnDemandClaimProvider
{
    private static string ResolveEnvironmentVariable(Match match) => Environment.ExpandEnvironmentVariables(match.Value);

    /// <summary>
    /// Example: "~/logs/%APPNAME%.txt" becomes the profile folder followed by "/logs/" and the
    /// value of APPNAME; Substring(1) keeps the slash. Unknown variables stay as written, since
    /// ExpandEnvironmentVariables leaves them unchanged.
    /// </summary>
    private string ResolvePath(string path)
    {
        if (path.StartsWith("~/", StringComparison.InvariantCulture) && path.Length >= 1)
        {
            String prefix = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            path = prefix + path.Substring(1);
        }
        Regex regex = new Regex("(%[a-zA-Z0-9_ ]+%)");
        return regex.Replace(path, ResolveEnvironmentVariable);
    }

    private FileInfo ResolvedFileInfo(string filePath) => new FileInfo(ResolvePath(filePath));

    public long FileSize(string filePath)
    {
        FileInfo info = ResolvedFileInfo(filePath);
        // -1 marks a missing file, so callers can tell it apart from an existing empty file of
        // length 0.
        return info.Exists ? info.Length : -1;
    }

    public bool FileExists(string filePath) => ResolvedFileInfo(filePath).Exists;

    public DateTime FileCreated(string filePath) => ResolvedFileInfo(filePath).CreationTimeUtc;

    public DateTime FileUpdated(string filePath) => ResolvedFileInfo(filePath).LastWriteTimeUtc;

    public string FileVersion(string filePath)
    {
        FileVersionInfo version = FileVersionInfo.GetVersionInfo(ResolvePath(filePath));
        // Joins the four parts with dots, e.g. parts 10, 0, 19041 and 1 give "10.0.19041.1".
        return new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart).ToString();
    }

    public string FileSHA512(string filePath)
    {
        if (!FileExists(filePath))
        {
            return null;
        }
        using (var sha512 = SHA512.Create())
        {
            using (var stream = File.OpenRead(ResolvePath(filePath)))
            {
                // Lowercase hex with the dashes removed: 128 characters for the 64-byte hash; a
                // missing file gives null instead.
                return BitConverter.ToString(sha512.ComputeHash(stream)).Replace("-", "").ToLower();
            }
        }
    }

    public virtual bool ProcessRunning(string processName)
    {
        // Compares against the names from ProcessList, which takes a new process snapshot on every
        // call.
        return ProcessList().Contains(processName);
    }

    public virtual ComparableList ProcessList()
    {
        return new ComparableList(Process.GetProcesses()
            .Select(p =>
            {
                // Reading ProcessName can throw for a process that has exited or cannot be
                // queried; such entries become null and are filtered out.
                try
                {
                    return p.ProcessName;
                }
                catch
                {
                    return null;
                }
            })
            .Where(p => p != null)
            .ToList());
    }

    public virtual bool ServiceRunning(string serviceName) => false;

    public virtual ComparableList ServiceList()
    {
        return new ComparableList(new List<string>());
    }

    public virtual bool RegExists(string path) => false;

    public virtual string RegQuery(string path) => null;
}
