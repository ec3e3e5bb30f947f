/*
 * Two IPlatformTools implementations: one always reports it should run, the other runs until Pause
 * is set.
 */
namespace Shared.Client.App.Interfaces {
	public class NullPlatformTools : IPlatformTools {
		public bool ShouldIBeRunning => true;
		public bool Pause { set { } }
		public virtual void ClearCookies() {}
	}

	public class AlwaysOnHeadlessPlatformTools : IPlatformTools {
		public bool ShouldIBeRunning => !Pause;
		public bool Pause { get; set; }
		public void ClearCookies() { }
	}
}
