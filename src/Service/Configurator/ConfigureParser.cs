using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;

namespace Shared.Service.Configurator {
	/// <summary>
	/// Parses the configure commands of the headless service and applies them through the
	/// configurator manager and the setup.
	/// </summary>
	public class ConfigureParser {
		private readonly IConfiguratorManager _configuratorManager;
		private readonly Setup _setup;

		public ConfigureParser(IConfiguratorManager configuratorManager, Setup setup) {
			_configuratorManager = configuratorManager;
			_setup = setup;
		}
	}
}
