/*
 * Contract for device script handling. CheckScripts splits checksums into scripts to fetch and
 * scripts already present, SaveScriptsAsync stores a download, RunDeviceScriptAsync runs a script
 * once its path task completes, and CleanUp does nothing by default.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface IDeviceScriptHandler
    {
        Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist);
        Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask);
        Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout, CancellationToken token);
        void CleanUp() {}
    }
}
