/*
 * Pairs a profile-switching status with a timestamp; JSON writes the status as its enum name, not
 * a number.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App {

	public class SwitchingProfileInformation {
		[JsonPropertyName("switchingStatus"), JsonConverter(typeof(JsonStringEnumConverter))]
		public ProfileSwitching SwitchingStatus { get; set; }
		[JsonPropertyName("timestamp")]
		public DateTimeOffset Timestamp { get; set; }
	}
}
