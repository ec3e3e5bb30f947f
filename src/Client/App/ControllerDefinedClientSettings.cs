namespace Shared.Client.App {
	/// <summary>
	/// Settings-class to hold the values of behaviors the UI should respect. A property
	/// with <c>Locked</c> as value should be disabled for the user while <c>Hidden</c>
	/// means it should not be rendered. A null value means the controlling collective has
	/// no opinion on the matter.
	/// </summary>
	public class ControllerDefinedClientSettings {
		public ShowOrHide ListEntitlements { get; init; }
		public AttentionLevelSetting AttentionLevel { get; init; }
		public Toggle AutoStart { get; init; }
		public ShowOrHide ShowAddAndRemoveProfiles { get; init; }
		public Toggle SamlAutoSignIn { get; init; }
		public Toggle KeepMeSignedIn { get; init; }
		public ShowOrHide Quit { get; init; }
		public ShowOrHide SignOut { get; init; }
		public ShowOrHide SuspendAndResume { get; init; }
		public ShowOrHide NewUserOnboarding { get; set; }

		/// <summary>
		/// Lists every setting as name and value on one line; a setting with no opinion shows as an
		/// empty value.
		/// </summary>
		public override string ToString()
		{
			return
				$"{nameof(ListEntitlements)}: {ListEntitlements}, " +
				$"{nameof(AttentionLevel)}: {AttentionLevel}, " +
				$"{nameof(AutoStart)}: {AutoStart}, " +
				$"{nameof(ShowAddAndRemoveProfiles)}: {ShowAddAndRemoveProfiles}, " +
				$"{nameof(SamlAutoSignIn)}: {SamlAutoSignIn}, " +
				$"{nameof(KeepMeSignedIn)}: {KeepMeSignedIn}, " +
				$"{nameof(Quit)}: {Quit}, " +
				$"{nameof(SignOut)}: {SignOut}, " +
				$"{nameof(SuspendAndResume)}: {SuspendAndResume}, " +
				$"{nameof(NewUserOnboarding)}: {NewUserOnboarding}";
		}
	}
}
