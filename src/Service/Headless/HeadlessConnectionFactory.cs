using Shared.Service.Configurator;

namespace Shared.Service.Headless {
	/// <summary>
	/// Builds the handler of one configurator connection: commands go to the parser, state comes
	/// from the service UI handler.
	/// </summary>
	public class HeadlessConnectionFactory {
		private readonly ConfigureParser _configureParser;
		private readonly ServiceUiHandler _serviceUiHandler;

		public HeadlessConnectionFactory(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler) {
			_configureParser = configureParser;
			_serviceUiHandler = serviceUiHandler;
		}
	}
}
