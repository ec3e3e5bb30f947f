/*
 * Implements the device script interface with no effect: checking reports nothing to download and
 * nothing present, saving completes at once, and running a script returns an empty string.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class NullDeviceScriptHandler : Interfaces.IDeviceScriptHandler
    {
        public Dictionary<string, string> CheckScripts(List<Logic.Components.Controller.Contracts.DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist)
        {
            scriptsAlreadyExist = new Dictionary<string, string>();
            return new Dictionary<string, string>();
        }

        public Task SaveScriptsAsync(Task<List<Logic.Components.Controller.Contracts.DeviceScriptFileContract>> downloadTask) => Task.FromResult(true);

        /// <summary>
        /// Returns an empty string, not null, and ignores the download task, arguments and token.
        /// </summary>
        public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout,
            CancellationToken token) =>
            Task.FromResult("");
    }
}
