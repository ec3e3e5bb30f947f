namespace Shared.Client.Logic.Components.Ui
{
	/// <summary>
	/// Connection state of a session as shown to the UI.
	/// </summary>
	public enum ConnectionStatus
	{
		Idle,
		Connecting,
		Connected,
		Connected_Reconnecting,
		Connected_VPN_Established,
		PartiallyConnected,
		NoneConnected,
		ReducedConnectivity,
		Offline,
		Disconnecting,
		Disconnected
	}
}
