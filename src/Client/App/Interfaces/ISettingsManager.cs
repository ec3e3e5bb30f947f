/*
 * Describes the client's settings store, with JSON names on the serialized properties. Many
 * members have interface defaults: getters return false or null and setters discard the value, so
 * a member holds nothing unless an implementation overrides it. The default methods build on these
 * properties. Managed app config, a JSON dictionary of strings, is turned into device claims or
 * applied to settings. Confirmed messages of the day are kept as a JSON dictionary keyed by
 * collective.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Debug;
using Shared.Utility.Json;


namespace Shared.Client.App.Interfaces {
	public interface ISettingsManager {
		/// <summary>
		/// Keys with the ag_ prefix are read as settings and are never passed on as device claims.
		/// </summary>
		public static string ManagedAppConfigMainKey = "ag_config";
		public static string ManagedAppConfigControllerUrl = "ag_url";
		public static string ManagedAppConfigUseSafariForAuthentication = "ag_use_safari_for_external_authentication";

		[JsonPropertyName("TimeoutSettings")] public TimeoutSettings TimeoutSettings { get; }

		[JsonPropertyName("ControllerUrl")] public System.Uri ControllerUrl { get; set; }

		[JsonPropertyName("ProfilesControlledByAdminCollectives")]
		public IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }

		[JsonPropertyName("ScriptsPath")] public string ScriptsPath { get; }
		[JsonPropertyName("AutoStart")] public bool AutoStart { get; set; }
		[JsonPropertyName("AutoSaml")] public bool AutoSaml { get; set; }
		[JsonPropertyName("HasPendingVersionUpdate")] public bool HasPendingVersionUpdate { get; set; }
		[JsonPropertyName("HasUserApproval")] public bool HasUserApproval { get; set; }
		[JsonPropertyName("IsWeb")] public bool IsWeb => false;

		// Client CLI
		[JsonPropertyName("IsService")] public bool IsService => false;

		[JsonPropertyName("DefaultRememberMe")]
		public bool DefaultRememberMe => false; // Disable saving credentials inside of client

		[JsonPropertyName("DefaultProfiles")]
		public List<string> DefaultProfiles { get => null; set { } }

		bool UseSafariForAuthentication { get => false; set { } }

		[JsonPropertyName("PinCaching")]

		// Desktop os write the cached settings to disk. iOs client write it to memory
		bool PinCaching { get => false; set { } }

		[JsonPropertyName("Profile")] string Profile { get; set; }

		bool AreScriptsDisabled => false;

		string PreferredAuthenticationCertificateName => null;

		[JsonPropertyName("ManagedAppConfig")]
		public string ManagedAppConfig { get => null; set { } }

		[JsonPropertyName("UiControllerSettings")]
		public UiControllerSettingsContract UiControllerSettings { get => null; set { } }

		void Wipe();

		bool NoIntroMessage { get => false; set { } }

		/// <summary>
		/// Returns an empty dictionary when no config is stored or parsing raises a
		/// FormatException. Otherwise each key not starting with ag_ is copied, so a config with
		/// ag_url and dept gives only dept.
		/// </summary>
		Dictionary<string, object> ManagedAppConfigDeviceClaims() {
			var claims = new Dictionary<string, object>();
			var appConfigString = ManagedAppConfig;
			if (string.IsNullOrEmpty(appConfigString)) {
				return claims;
			}

			try {
				var appConfig = Serializer.ToObject<Dictionary<string, string>>(appConfigString);
				foreach (var key in appConfig.Keys) {
					if (!key.StartsWith("ag_", System.StringComparison.InvariantCulture)) {
						claims.Add(key, appConfig[key]);
					}
				}
			} catch (System.FormatException exception) {
				Log.Error($"Error while loading managed app config: {exception}");
			}

			return claims;
		}

		void ProcessManagedAppConfig(string provisionedConfig, bool enforced = false) {
			try {
				if (string.IsNullOrEmpty(provisionedConfig)) {
					Log.Info("No managed app config found.");
					return;
				}

				Log.Info("Found managed app config.");
				// Unless enforced is set, a config equal to the stored one is not applied again.
				if (!enforced && provisionedConfig == ManagedAppConfig) {
					return;
				}

				var newConfig = Serializer.ToObject<Dictionary<string, string>>(provisionedConfig);
				Log.Info("App config keys: " + string.Join(", ", newConfig.Keys));
			
				// Only a value equal to true, ignoring case, turns the flag on; a missing key
				// turns it off.
				UseSafariForAuthentication = newConfig.TryGetValue(ManagedAppConfigUseSafariForAuthentication, out var useSafari) && !string.IsNullOrEmpty(useSafari) && useSafari.Equals("true", System.StringComparison.OrdinalIgnoreCase);
				// Several links are separated by semicolons, so a;b becomes two default profiles;
				// when the key is missing, DefaultProfiles keeps its value.
				if (newConfig.TryGetValue(ManagedAppConfigControllerUrl, out var controllerUrl) && !string.IsNullOrEmpty(controllerUrl)) {
					DefaultProfiles = controllerUrl.Split(";").ToList();
					Log.Info("Found managed profile links: " + string.Join(", ", DefaultProfiles.Select(LogPackageHandler.TruncateProfileLink)));
				}
				
				// The controller URL is cleared and the raw config is stored only after parsing
				// succeeds; any exception skips both and is only logged.
				ControllerUrl = null;
				ManagedAppConfig = provisionedConfig;
			} catch (System.Exception e) {
				Log.Error($"Invalid managed app config: {e}");
			}
		}

		/// <summary>
		/// Parses currentJson, or starts empty when it is null, sets key to value, replacing an
		/// existing entry, and returns the new JSON. For example, {c1: old} with key c1 and value
		/// new gives {c1: new}.
		/// </summary>
		string AddOrUpdateSetting(string currentJson, string key, string value) {
			var dictionary = currentJson != null ? Serializer.ToObject<Dictionary<string, string>>(currentJson) : null;
			if (dictionary == null) {
				dictionary = new Dictionary<string, string>();
			}
			if (dictionary.ContainsKey(key)) {
				dictionary[key] = value;
			} else {
				dictionary.TryAdd(key, value);
			}
			return Serializer.ToJson(dictionary);
		}
		
		void AddOrUpdateConfirmedMessageOfTheDay(string collective, string message) { 
			var currentMotd = ConfirmedMessageOfTheDay;
			ConfirmedMessageOfTheDay = AddOrUpdateSetting(currentMotd, collective, message);
		}

		/// <summary>
		/// True only when a message is stored for the collective and equals message exactly; with
		/// no stored JSON the result is false.
		/// </summary>
		bool IsConfirmedMessageOfTheDay(string collective, string message) {
			var currentMotd = ConfirmedMessageOfTheDay;
			var dictionary = currentMotd != null ? Serializer.ToObject<Dictionary<string, string>>(currentMotd) : null;
			return dictionary != null && dictionary.TryGetValue(collective, out var confirmedMessage) && message == confirmedMessage;
		}

		// This is only ever set when running in protection profile mode for service clients
		bool ProtectionProfileMode => false;

		/// <summary>
		/// By default nothing is kept, so confirmations are not remembered unless an implementation
		/// overrides this.
		/// </summary>
		string ConfirmedMessageOfTheDay { get => null; set { } }
	}
}
