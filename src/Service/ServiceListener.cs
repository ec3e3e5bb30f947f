using System;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Service {
	/// <summary>
	/// Accepts the configurator connections of the headless service and hands each one to the
	/// connection factory.
	/// </summary>
	public class ServiceListener : IDisposable {
		private readonly IServiceServerCommunicationFactory _communicationServerFactory;
		private readonly HeadlessConnectionFactory _connectionFactory;
		private readonly string _workingDirectory;

		public ServiceListener(IServiceServerCommunicationFactory communicationServerFactory, HeadlessConnectionFactory connectionFactory, string workingDirectory = null) {
			_communicationServerFactory = communicationServerFactory;
			_connectionFactory = connectionFactory;
			_workingDirectory = workingDirectory;
		}

		public void Start() {
			throw new NotImplementedException("Headless service mode: ServiceApp with its configurator channel");
		}

		public void Dispose() {
			throw new NotImplementedException("Headless service mode: ServiceApp with its configurator channel");
		}
	}
}
