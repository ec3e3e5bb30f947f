/*
 * Runs the service process. A listener is built on a headless connection factory that shares the
 * UI handler, and business logic is inherited from ApplicationContext. Starting brings up the
 * listener before the business logic.
 */
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Shared.Service.Interfaces;


namespace Shared.Client.App {

	//Service process.
	public class ServiceApp : ApplicationContext, ISystemService {
		private readonly ServiceListener _serviceListener;
		private readonly ServiceUiHandler _serviceUiHandler;

		/// <summary>
		/// Service application instance which runs the service listener and the business logic.
		/// </summary>
		public ServiceApp(
			StatusProvider statusProvider,
			IServiceServerCommunicationFactory communicationServerFactory,
			IConfiguratorManager configurationManager,
			IPlatformTools platformTools,
			LogicFactory logicFactory,
			string workingDirectory = null
		) : base(logicFactory, false) {
			_serviceUiHandler = new ServiceUiHandler(statusProvider, configurationManager, platformTools);
			// The UI handler is created first because the connection factory takes it.
			_serviceListener = new ServiceListener(communicationServerFactory, new HeadlessConnectionFactory(new ConfigureParser(configurationManager, statusProvider.AppSettings.Setup), _serviceUiHandler), workingDirectory);
		}

		/// <summary>
		/// The UI handler is disposed first, and the business-logic thread is awaited before the
		/// listener is disposed; base cleanup runs last.
		/// </summary>
		protected override async ValueTask DisposeAsyncCore() {
			_serviceUiHandler.Dispose();
			ShutdownBusinessLogic();
			await WaitForBusinessLogicThreadAsync().ConfigureAwait(false);
			_serviceListener.Dispose();
			await base.DisposeAsyncCore().ConfigureAwait(false);
		}

		/// <summary>
		/// With blocking set, the returned task completes only when the business-logic thread ends;
		/// otherwise it completes once the logic has started.
		/// </summary>
		public async Task StartService (bool blocking = false) {
			_serviceListener.Start();
			await StartBusinessLogic().ConfigureAwait(false);
			if (blocking) {
				await WaitForBusinessLogicThreadAsync().ConfigureAwait(false);
			}
		}
	}
}
