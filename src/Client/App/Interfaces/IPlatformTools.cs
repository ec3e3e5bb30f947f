namespace Shared.Client.App.Interfaces {
	/// <summary>
	/// What the platform decides about running: whether the client should work now, a pause
	/// switch, and clearing the browser cookies.
	/// </summary>
	public interface IPlatformTools {
		bool ShouldIBeRunning { get; }
		bool Pause { set; }
		void ClearCookies();
	}
}
