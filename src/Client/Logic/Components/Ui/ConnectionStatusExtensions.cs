namespace Shared.Client.Logic.Components.Ui
{
	/// <summary>
	/// Extension for helper methods for the connection status
	/// </summary>
	public static class ConnectionStatusExtensions
	{
		/// <summary>
		/// Check that its connected
		/// </summary>
		public static bool IsConnected(this ConnectionStatus connectionStatus)
		{
			// Connected_Reconnecting counts as connected, so a reconnect in progress does not read
			// as a drop.
			switch (connectionStatus)
			{
				case ConnectionStatus.Connected:
				case ConnectionStatus.Connected_Reconnecting:
				case ConnectionStatus.Connected_VPN_Established:
				return true;
			}

			return false;
		}

		/// <summary>
		/// Check that we are logged in
		/// </summary>
		public static bool IsLoggedIn(this ConnectionStatus connectionStatus)
		{
			// Connecting counts as logged in but not as connected. A status that is neither
			// connected nor disconnected, such as Connecting, makes both IsConnected and
			// IsDisconnected false.
			return connectionStatus.IsConnected() || connectionStatus == ConnectionStatus.Connecting;
		}

		/// <summary>
		/// Check that its disconnected
		/// </summary>
		public static bool IsDisconnected(this ConnectionStatus connectionStatus)
		{
			// Disconnecting already counts as disconnected.
			return connectionStatus == ConnectionStatus.Disconnected || connectionStatus == ConnectionStatus.Disconnecting;
		}
	}
}
