using System.Text.Json.Serialization;

namespace Shared.Client.App {
	/// <summary>
	/// A setting the controller forces on or off, or leaves to the user (Show). Unspecified (the
	/// default, also when the setting is missing) means no opinion.
	/// </summary>
	[JsonConverter(typeof(JsonStringEnumConverter))]
	public enum Toggle {
		Unspecified = 0,
		Enabled,
		Disabled,
		Show
	}

	/// <summary>
	/// Whether the UI shows an element. Unspecified (the default) means no opinion.
	/// </summary>
	[JsonConverter(typeof(JsonStringEnumConverter))]
	public enum ShowOrHide {
		Unspecified = 0,
		Show,
		Hidden
	}

	/// <summary>
	/// How strongly the UI draws attention. Unspecified (the default) means no opinion; no other
	/// level is read by the client yet.
	/// </summary>
	[JsonConverter(typeof(JsonStringEnumConverter))]
	public enum AttentionLevelSetting {
		Unspecified = 0
	}
}
