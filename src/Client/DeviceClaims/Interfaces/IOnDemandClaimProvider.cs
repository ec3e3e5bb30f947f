/*
 * Declares the questions an on-demand claim can put to the device: facts about a file by path,
 * whether a named process or service runs, lists of both, and registry lookups by path.
 */
using System;
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Answers the on-demand claim commands the controller asks for.
    /// </summary>
    public interface IOnDemandClaimProvider
    {
        bool FileExists(string filePath);
        long FileSize(string filePath);
        DateTime FileCreated(string filePath);
        DateTime FileUpdated(string filePath);
        string FileVersion(string filePath);
        string FileSHA512(string filePath);
        bool ProcessRunning(string processName);
        /// <summary>
        /// The lists come as ComparableList, the same type the system information provider returns
        /// for MAC addresses.
        /// </summary>
        ComparableList ProcessList();
        bool ServiceRunning(string serviceName);
        ComparableList ServiceList();
        bool RegExists(string path);
        string RegQuery(string path);
    }
}
