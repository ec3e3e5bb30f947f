using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Service.Headless {
	/// <summary>
	/// Stands in for the UI of a headless client: answers the pending login actions from the
	/// configuration.
	/// </summary>
	public class ServiceUiHandler : IDisposable {
		private readonly StatusProvider _statusProvider;
		private readonly IConfiguratorManager _configuratorManager;
		private readonly IPlatformTools _platformTools;

		public ServiceUiHandler(StatusProvider statusProvider, IConfiguratorManager configuratorManager, IPlatformTools platformTools) {
			_statusProvider = statusProvider;
			_configuratorManager = configuratorManager;
			_platformTools = platformTools;
		}

		public void Dispose() {
			throw new NotImplementedException("Headless service mode: ServiceApp with its configurator channel");
		}
	}
}
