/*
 * Holds an auto-login flag and a stored-settings string under camelCase JSON names.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection {
	public class ReadyParams
	{
		[JsonPropertyName("autoLogin")]
		public bool AutoLogin { get; set; }
		
		[JsonPropertyName("storedSettingsBlob")]
		public string StoredSettingsBlob { get; set; }
	}
}
