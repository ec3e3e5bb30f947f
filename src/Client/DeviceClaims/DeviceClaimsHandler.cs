/*
 * Keeps the client's current device claims token and rebuilds it on request.
 * StartDeviceClaimsUpdateAsync passes the current token to UpdateDeviceClaimsAsync, which holds a
 * one-slot semaphore while it renews system claims through DeviceClaimCollector, evaluates
 * on-demand claims and runs device scripts in RetrieveNewDeviceClaimsTokenAsync, then adds
 * profile, SPA and settings claims. The new token replaces DeviceClaimsToken. DeviceClaimsUpdated
 * fires after the lock is released, and only when the new token differs from the old one. Scripts
 * are prepared before any claim is evaluated, so downloads run while plain claims are computed,
 * and the script handler is cleaned up after every attempt, whether it succeeded or failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Contracts;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using DeviceClaimsToken = Shared.Client.Tokens.DeviceClaimsToken;

namespace Shared.Client.DeviceClaims
{
    public class DeviceClaimsHandler : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer
    {
        public event Action DeviceClaimsNeedUpdate;
        public event DeviceClaimsUpdated DeviceClaimsUpdated;
        /// <summary>
        /// Starts as an empty token. Each update and CleanUp replace it whole, while AddReasonClaim
        /// changes it in place.
        /// </summary>
        public DeviceClaimsToken DeviceClaimsToken { get; private set; }

        /// <summary>
        /// May be null. Every read goes through ?., so a missing setup gives no profile claims and
        /// an empty hostname list.
        /// </summary>
        private Setup _setup;
        private ClientType _clientType;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly IOnDemandClaimProvider _onDemandClaimProvider;
        private readonly IDeviceScriptHandler _deviceScriptHandler;
        private readonly ISettingsManager _settingsManager;

        // The device claim lock serializes claim updates until the new token is retrieved
        private readonly SemaphoreSlim _deviceClaimLock;

        // Tracks whether the stacktrace has already been printed
        private bool _stacktracePrinted;

        /// <summary>
        /// Reads the system, on-demand, script and settings providers from the app configuration
        /// once. The semaphore admits one update at a time.
        /// </summary>
        public DeviceClaimsHandler(Setup setup, AppConfiguration appConfig, ClientType clientType)
        {
            _setup = setup;
            _clientType = clientType;
            DeviceClaimsToken = new DeviceClaimsToken();
            _systemInformationProvider = appConfig.SystemInformationProvider;
            _onDemandClaimProvider = appConfig.DemandClaimProvider;
            _deviceScriptHandler = appConfig.DeviceScriptHandler;
            _settingsManager = appConfig.SettingsManager;
            _deviceClaimLock = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Discards all claims by swapping in a new empty token. No DeviceClaimsUpdated event is
        /// raised.
        /// </summary>
        public void CleanUp()
        {
            DeviceClaimsToken = new DeviceClaimsToken();
        }

        /// <summary>
        /// Changes the current token in place and always notifies, without taking the update lock
        /// or checking whether anything changed.
        /// </summary>
        public void AddReasonClaim(string claimSuffix, string value)
        {
            DeviceClaimsToken.AddReasonClaim(claimSuffix, value);
            NotifyOnDeviceClaimsUpdated(DeviceClaimsToken);
        }

        /// <summary>
        /// Every exception from the update is caught here, so callers never see a failure. The
        /// message is logged on each failure.
        /// </summary>
        public virtual async Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            // Always clean up device scripts after all claims have been handled
            try
            {
                await UpdateDeviceClaimsAsync(DeviceClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
            }
            catch (Exception ex)
            {
                Log.Error($"Device claim update failed '{ex.Message}'");

                // Print the stacktrace once per client session
                if (!_stacktracePrinted)
                {
                    Log.Error(ex.StackTrace);
                    _stacktracePrinted = true;
                }
            }
            finally
            {
                // Runs after success and after failure alike.
                _deviceScriptHandler.CleanUp();
            }
        }

        /// <summary>
        /// The token passed in is the state before the update and serves as the baseline for change
        /// detection.
        /// </summary>
        protected async Task UpdateDeviceClaimsAsync(DeviceClaimsToken oldDeviceClaimsToken, List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            await _deviceClaimLock.WaitAsync();

            bool claimsChanged;
            DeviceClaimsToken deviceClaimsToken;

            try
            {
                // A null baseline becomes an empty token, so any collected claim counts as a
                // change and the event fires.
                oldDeviceClaimsToken ??= new DeviceClaimsToken();
                // The renewed token is the one that on-demand and script claims are added to next.
                var freshDeviceClaimsToken = DeviceClaimCollector.RenewAndMigrateClaims(_systemInformationProvider, oldDeviceClaimsToken, _clientType);
                deviceClaimsToken = await RetrieveNewDeviceClaimsTokenAsync(freshDeviceClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
                AddSpaKeyAndProfileClaims(deviceClaimsToken);

                // Settings claims are written after the profile claims on every update, whatever
                // their values.
                deviceClaimsToken.AddClaim("PPModeEnabled", _settingsManager.ProtectionProfileMode);
                deviceClaimsToken.AddClaim("deviceScriptsDisabled", _settingsManager.AreScriptsDisabled);

                DeviceClaimsToken = deviceClaimsToken;
                claimsChanged = !oldDeviceClaimsToken.Equals(deviceClaimsToken);
            }
            finally
            {
                _deviceClaimLock.Release();
            }

            // Raised outside the lock, so a handler that starts another update does not wait on
            // this update's semaphore.
            if (claimsChanged)
            {
                NotifyOnDeviceClaimsUpdated(deviceClaimsToken);
            }
        }

        private void AddSpaKeyAndProfileClaims(DeviceClaimsToken token)
        {
            // Add `profileName` and `spaKey` claims from the currently selected profile
            var profile = _setup?.SelectedProfile;
            if (profile != null)
            {
                // When the controller URL has no SPA, the built-in SPA's name is used.
                var spaKey = profile.ControllerUrl.Spa != null
                    ? profile.ControllerUrl.Spa.Name
                    : SpaConfig.BuiltIn().Name;
                token.AddClaim("spaKey", spaKey);
                token.AddClaim("profileName", profile.Name);
            }

            // Add `profileHostnames` claim from the current setup
            var profileHostnames = _setup?.Profiles?.Select(profile => profile.ControllerUrl.Url.Host) ?? new List<string>();
            token.AddClaim("profileHostnames", new ComparableList(profileHostnames));
        }

        private async Task<DeviceClaimsToken> RetrieveNewDeviceClaimsTokenAsync(DeviceClaimsToken deviceClaimsToken, List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            // Evaluated once per update. The same answer gates both preparing scripts and running
            // them.
            var canRunDeviceScripts = CanRunDeviceScripts();

            var scriptTasks = new Dictionary<string, Task<string>>();

            // Without permission or checksums the dictionary stays empty, so runScript claims find
            // no entry.
            if (canRunDeviceScripts && deviceScriptChecksums is { Count: > 0 })
            {
                scriptTasks = PrepareDeviceScripts(deviceScriptChecksums, downloadFunction);
            }

            Log.Info("Processing on-demand claims.");

            // This single value bounds the wait for the whole batch and is also passed to each
            // script run.
            var runScriptTimeout = _settingsManager.TimeoutSettings.RunScriptTimeout;

            // Copied so that clearing or replacing the work list never changes the caller's list,
            // which is read again to look up claims for a restart.
            var claimsToRun = new List<OnDemandClaimContract>(onDemandClaims ?? Enumerable.Empty<OnDemandClaimContract>());

            // Normally runs one pass. It repeats only when the batch wait timed out while the
            // monitor reported sleep, and then reruns just the claims whose scripts had not
            // finished.
            while (claimsToRun.Any())
            {
                var asyncOnDemandCommands = new List<Task>();

                var taskIdClaimNameMap = new Dictionary<int, string>();

                // Created per pass, so sleep detection covers only this batch.
                using var monitor = new TimingMonitor(1000, 500, null);
                monitor.Start();

                // Shared by all script runs in this pass and cancelled at the end of the pass to
                // stop any still running.
                using var cancellationTokenSource = new CancellationTokenSource();

                foreach (var onDemandClaim in claimsToRun ?? new List<OnDemandClaimContract>()) //should never be null, but safety first.
                {
                    // Plain claims are evaluated synchronously. A null value leaves the claim out
                    // of the token.
                    if (onDemandClaim.Command != "runScript")
                    {
                        // normal on-demand claim
                        var onDemandClaimValue = DeviceClaimCollector.GetOnDemandClaimValue(_onDemandClaimProvider, onDemandClaim);
                        if (onDemandClaimValue is not null)
                        {
                            deviceClaimsToken.AddClaim(onDemandClaim.ClaimName, onDemandClaimValue);
                        }
                    }
                    else
                    {
                        // run device script.
                        var scriptName = onDemandClaim.Parameters.GetValueOrDefault("name", "");

                        // If running elevated or user can't run device scripts, skip processing the script and move to the next claim to process.
                        if (!canRunDeviceScripts)
                        {
                            Log.Info("Skipping device script '" + scriptName + "' because Client is running in elevated mode or has device scripts disabled.");
                            continue;
                        }

                        // A script that is neither present locally nor scheduled for download has
                        // no entry here.
                        if (!scriptTasks.ContainsKey(scriptName))
                        {
                            Log.Warn("Failed to execute script '" + scriptName + "'.");
                            continue;
                        }

                        // Each task adds its own output to the shared token when it finishes.
                        var runScriptTask = RunDeviceScriptAsync(deviceClaimsToken, runScriptTimeout, onDemandClaim, scriptTasks, scriptName, cancellationTokenSource.Token);

                        asyncOnDemandCommands.Add(runScriptTask);
                        // Task ids map unfinished tasks back to claim names for a sleep restart.
                        taskIdClaimNameMap[runScriptTask.Id] = onDemandClaim.ClaimName;
                    }
                }

                // Cleared so the loop ends unless the sleep branch below refills it.
                claimsToRun.Clear();

                // No script was started in this pass, so there is nothing to wait for.
                if (asyncOnDemandCommands.Count <= 0)
                {
                    break;
                }

                // Create a CancellationTokenSource with a timeout
                using var cts = new CancellationTokenSource(runScriptTimeout);

                // Wait for all tasks or timeout
                try
                {
                    // RunDeviceScriptAsync catches its own exceptions, so this throws only when
                    // the timeout token fires before every script has finished.
                    await Task.WhenAll(asyncOnDemandCommands).WaitAsync(cts.Token);

                    Log.Info("All on-demand device scripts completed successfully.");
                }
                catch (OperationCanceledException)
                {
                    // Check for sleep mode
                    if (monitor.SleepDetected())
                    {
                        // Example: scripts for claims A and B, with B still running at the timeout
                        // after sleep, give {B}, and the next pass reruns only B's claim.
                        var restartTaskNames = asyncOnDemandCommands
                            .Where(task => !task.IsCompleted)
                            .Select(task => taskIdClaimNameMap[task.Id])
                            .ToHashSet();
                        
                        Log.Warn($"Sleep detected. Restarting the following claims: {string.Join(", ", restartTaskNames)}.");

                        // Joined against the caller's original list by claim name to recover the
                        // full claim contracts.
                        claimsToRun = onDemandClaims.Join(
                                restartTaskNames,
                                claim => claim.ClaimName,
                                taskName => taskName,
                                (claim, _) => claim)
                            .ToList();
                    }
                    else
                    {
                        // Without sleep there is no rerun, and the unfinished scripts are
                        // cancelled below.
                        Log.Warn($"Not all on-demand device scripts are complete after {runScriptTimeout} milliseconds.");
                    }
                }

                monitor.Stop();

                // Cancel all remaining tasks.
                await cancellationTokenSource.CancelAsync();
            }

            return deviceClaimsToken;
        }

        /// <summary>
        /// Scripts run only for non-service client types, only when not elevated, and only when
        /// setup has not disabled them. A missing setup counts as not disabled.
        /// </summary>
        protected virtual bool CanRunDeviceScripts()
        {
            var areScriptsDisabled = _setup?.AreScriptsDisabled ?? false;
            return !DeviceClaimCollector.IsServiceType(_clientType) && !_systemInformationProvider.IsElevated() && !areScriptsDisabled;
        }

        /// <summary>
        /// Looks up the script's path task by name and passes it to the script handler with the
        /// args parameter (null when absent) and the timeout. Null or empty output adds no claim.
        /// Any exception, cancellation included, is logged and swallowed, so this task always
        /// completes normally.
        /// </summary>
        private async Task RunDeviceScriptAsync(DeviceClaimsToken deviceClaimsToken, int runScriptTimeout, OnDemandClaimContract onDemandClaim, Dictionary<string, Task<string>> scriptTasks, string scriptName, CancellationToken cancellationToken)
        {
            try
            {
                onDemandClaim.Parameters.TryGetValue("args", out var args);
                var scriptOutput = await _deviceScriptHandler.RunDeviceScriptAsync(scriptTasks[scriptName], args, runScriptTimeout, cancellationToken);

                if (!string.IsNullOrEmpty(scriptOutput))
                {
                    deviceClaimsToken.AddClaim(onDemandClaim.ClaimName, scriptOutput);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Run script '" + scriptName + "' has failed. Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the download function on the thread pool with the names of the scripts to fetch.
        /// The script handler saves the result once it arrives.
        /// </summary>
        private Task CreateDownloadScriptsTaskAsync(Dictionary<string, string> scriptsToDownload, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            var downloadScriptsTask = Task.Run(() => downloadFunction.Invoke(scriptsToDownload.Keys));
            return _deviceScriptHandler.SaveScriptsAsync(downloadScriptsTask);
        }
        /// <summary>
        /// CheckScripts splits the checksums into scripts to download, each keyed by name with the
        /// value later returned as its path, and scripts already present.
        /// </summary>
        private Dictionary<string, Task<string>> PrepareDeviceScripts(List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            Task scriptDownloadTask = null;
            var scriptsToDownload = _deviceScriptHandler.CheckScripts(deviceScriptChecksums, out var scriptsAlreadyExist);

            // Download all the device script files we don't already have.
            if (downloadFunction != null && scriptsToDownload.Count > 0)
            {
                Log.Info($"Downloading device scripts: {scriptsToDownload.Keys.ToArrayString()}");
                scriptDownloadTask = CreateDownloadScriptsTaskAsync(scriptsToDownload, downloadFunction);
            }

            // Build a device script task dictionary that holds the path to every device script
            // that needs to be run, whether or not it was downloaded/updated or already existed.
            var scriptTasks = new Dictionary<string, Task<string>>();
            foreach (var deviceScript in deviceScriptChecksums)
            {
                // If the download was skipped because downloadFunction is null, a script that
                // needs downloading gets no entry at all.
                if (scriptsToDownload.ContainsKey(deviceScript.Name) && scriptDownloadTask != null)
                {
                    // The script is downloaded, save it to our device script dictionary.
                    scriptTasks.Add(deviceScript.Name, scriptDownloadTask.ContinueWith(_ => scriptsToDownload[deviceScript.Name],
                        CancellationToken.None,
                        TaskContinuationOptions.NotOnFaulted,
                        TaskScheduler.Default));
                }
                else if (scriptsAlreadyExist != null && scriptsAlreadyExist.TryGetValue(deviceScript.Name, out var value))
                {
                    // The script already exists, save it to our device script dictionary if we have a value.
                    scriptTasks.Add(deviceScript.Name, Task.FromResult(value));
                }
            }

            return scriptTasks;
        }

        private void NotifyOnDeviceClaimsUpdated(DeviceClaimsToken deviceClaimsToken)
        {
            DeviceClaimsUpdated?.Invoke(deviceClaimsToken);
        }

        /// <summary>
        /// Lets derived handlers signal that the claims should be refreshed.
        /// </summary>
        protected void NotifyOnDeviceClaimsNeedUpdate()
        {
            DeviceClaimsNeedUpdate?.Invoke();
        }
    }
}
