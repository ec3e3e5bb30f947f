namespace Shared.Client.App.Interfaces {
	/// <summary>
	/// Platform hooks: whether the client should keep running, pausing it, and clearing the
	/// browser cookies.
	/// </summary>
	public interface IPlatformTools {
		bool ShouldIBeRunning { get; }
		bool Pause { set; }
		void ClearCookies();
	}
}
