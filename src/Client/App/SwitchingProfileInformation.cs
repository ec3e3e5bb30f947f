using System;

namespace Shared.Client.App {

	/// <summary>
	/// Pairs a profile switching status with the moment it was recorded.
	/// </summary>
	public class SwitchingProfileInformation {
		public ProfileSwitching SwitchingStatus { get; set; }
		public DateTimeOffset Timestamp { get; set; }
	}
}
