/*
 * Holds client update state: flags default to false, while the error message and update link
 * default to null.
 */
namespace Shared.Client.App {
	public class UpdateClientData {
		public bool HasPendingVersionUpdate { get; set; } = false;
		public bool IsClientUpdating { get; set; } = false;
		public bool IsDownloading { get; set; } = false;
		public bool HasError { get; set; } = false;
		public string ErrorMessage { get; set; }
		public bool IsUpgradableGnomeSoftware { get; set; } = false;
		public string UpdateLink { get; set; }
	}
}
