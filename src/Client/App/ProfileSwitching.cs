namespace Shared.Client.App {
	/// <summary>
	/// The state of the last profile switch.
	/// </summary>
	public enum ProfileSwitching {
		None = 0,
		Switching,
		Done
	}
}
