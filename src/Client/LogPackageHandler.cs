/*
 * Gathers diagnostic files into a temporary zip and returns the zip's path. SaveLogsAsync runs the
 * work through the system information provider's RunAsClientAsync. The work creates a temp folder
 * and asks the OnSaveLogs subscriber for app shortcuts, whose host names are passed on for DNS
 * resolution. It then writes config files, system info, a shortened settings dump and custom
 * entries into that folder. The folder is zipped next to the provider's log paths and then
 * deleted. In the settings dump, profile links and the controller URL are cut to their first
 * quarter by TruncateProfileLink.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Debug;
using Shared.Utility;
using Shared.Utility.Json;

namespace Shared.Client
{
    public class LogPackageHandler
    {
        /// <summary>
        /// The handler receives the temp folder path and returns a store whose shortcut URIs feed
        /// DNS resolution; with several handlers, Invoke returns the last handler's result.
        /// </summary>
        public event Func<string, AppShortcutStore> OnSaveLogs;

        private readonly ISettingsManager _settingsManager;
        private readonly ISystemInformationProvider _systemInformationProvider;

        public LogPackageHandler(ISettingsManager settingsManager, ISystemInformationProvider systemInformationProvider)
        {
            _settingsManager = settingsManager;
            _systemInformationProvider = systemInformationProvider;
        }

        public async Task<string> SaveLogsAsync()
        {
            return await _systemInformationProvider.RunAsClientAsync(SaveLogsPrivateAsync).ConfigureAwait(false);
        }

        private async Task<string> SaveLogsPrivateAsync()
        {
            Log.Info($"Collecting logs. Local time on machine: {DateTime.Now:yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff}.");
            var systemTempDir = Filesystem.CreateTempDirectory();

            // Null when nobody subscribed, because the null-conditional skips GetShortcuts and
            // Select.
            IEnumerable<string> appShortCuts = OnSaveLogs?.Invoke(systemTempDir).GetShortcuts().Select(x => x.Uri);
            var pathsToZip = new List<(string SourcePath, string EntryPath)>();

            // Log paths are added first, so they are zipped even when system information
            // collection fails below.
            if (_systemInformationProvider.GetLogPaths() is { } logPaths)
            {
                pathsToZip.AddRange(logPaths);
            }
            try
            {
                var addressesToResolve = appShortCuts?
                    .Where(x => Uri.IsWellFormedUriString(x, UriKind.Absolute))
                    .Select(x => new Uri(x))
                    .Where(x => !System.Net.IPAddress.TryParse(x.Host, out _))
                    .Take(2) ?? new List<Uri>();

                await CollectSystemInformationAsync(systemTempDir, addressesToResolve).ConfigureAwait(false);
                // The temp folder enters the zip as "system" only if collection finished without a
                // SystemException; otherwise the zip holds just the log paths.
                pathsToZip.Add((systemTempDir, "system"));
            }
            catch (SystemException e)
            {
                Log.Warn("Failed to collect system information: " + e.Message);
            }

            // The zip is created in every case, even if it only contains log paths.
            var zipPath = Filesystem.CreateTempZipFromPaths(pathsToZip);

            try
            {
                // Cleanup failures are swallowed, so the zip path is still returned.
                if (Directory.Exists(systemTempDir))
                {
                    Directory.Delete(systemTempDir, true);
                }
            }
            catch (SystemException)
            {
            }

            Log.Info("Done collecting logs.");
            return zipPath;
        }

        private async Task CollectSystemInformationAsync(string systemTempDir,
            IEnumerable<Uri> dnsAddressesToResolve)
        {
            // Only existing files are copied; CopyTo does not overwrite, so two config files with
            // the same name throw IOException, which ends collection and is caught in
            // SaveLogsPrivateAsync.
            var files = _systemInformationProvider.GetConfigFiles().Where(file => file.Exists);

            foreach (var file in files)
            {
                file.CopyTo(Path.Combine(systemTempDir, file.Name));
            }

            var contract = _systemInformationProvider.GetLoggableSystemInfoContract();
            var json = Serializer.ToJson(contract, Serializer.IndentedJson);
            File.WriteAllText(Path.Combine(systemTempDir, "system-info.json"), json);

            var settingsManagerJson = GetSettingsManagerJson(_settingsManager);
            File.WriteAllText(Path.Combine(systemTempDir, "settings.json"), settingsManagerJson);

            // Failures here are only logged, so config files, system-info.json and settings.json
            // written above stay in the folder.
            try
            {
                var entries = await _systemInformationProvider.GetCustomSystemInformationAsync(dnsAddressesToResolve).ConfigureAwait(false);

                foreach (var entry in entries)
                {
                    var (path, content) = entry;
                    // Each entry's path is taken as relative to the temp folder.
                    File.WriteAllText(Path.Combine(systemTempDir, path), content);
                }
            }
            catch (SystemException e)
            {
                Log.Warn("Failed to collect all system information: " + e.Message + ".");
            }
        }

        private static string GetSettingsManagerJson(ISettingsManager value)
        {
            // The whole settings object is serialized first, and the selected properties below are
            // then overwritten in the node.
            var jsonNode = JsonSerializer.SerializeToNode(value);

            if (value.DefaultProfiles?.Any() == true)
            {
                // Replaced by the serialized list of truncated links; an empty or null list leaves
                // the serialized value as it was.
                jsonNode["DefaultProfiles"] =
                    Serializer.ToJson(value.DefaultProfiles.Select(TruncateProfileLink));
            }

            if (value.ControllerUrl is not null)
            {
                jsonNode["ControllerUrl"] = TruncateProfileLink(value.ControllerUrl.ToString());
            }

            // The config is parsed as a string dictionary and only rewritten when it has an
            // "ag_url" key; otherwise the original value stays in the dump.
            if (!string.IsNullOrEmpty(value.ManagedAppConfig))
            {
                try
                {
                    var managedAppConfigDictionary =
                        Serializer.ToObject<Dictionary<string, string>>(value.ManagedAppConfig);

                    if (managedAppConfigDictionary!.TryGetValue("ag_url", out var urlValue))
                    {
                        managedAppConfigDictionary["ag_url"] = TruncateProfileLink(urlValue);

                        jsonNode["ManagedAppConfig"] = Serializer.ToJson(managedAppConfigDictionary);
                    }
                }
                catch (FormatException)
                {
                    // Only FormatException is caught here; other parse exceptions propagate to the
                    // caller.
                    Log.Warn("Failed to deserialize ManagedAppConfig");
                }
            }

            return jsonNode.ToJsonString(Serializer.IndentedJson);
        }

        /// <summary>
        /// Keeps the first Length/4 characters (integer division) and appends "..."; a 30-character
        /// URL keeps 7, a 3-character one keeps none, and null or empty gives "".
        /// </summary>
        public static string TruncateProfileLink(string controllerUrl)
        {
            if (!string.IsNullOrEmpty(controllerUrl))
            {
                return controllerUrl[..(controllerUrl.Length / 4)] + "...";
            }
            return "";
        }
    }
}
