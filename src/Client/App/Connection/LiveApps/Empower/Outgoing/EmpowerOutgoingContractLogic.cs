using System;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing {
	/// <summary>
	/// Pushes the client's state and links to one UI connection through the contract sender.
	/// </summary>
	public class EmpowerOutgoingContractLogic : IDisposable {
		private readonly StatusProvider _statusProvider;
		private readonly EmpowerContractSender _contractSender;
		private readonly Guid _sessionGuid;

		public EmpowerOutgoingContractLogic(StatusProvider statusProvider, EmpowerContractSender contractSender, Guid sessionGuid) {
			_statusProvider = statusProvider;
			_contractSender = contractSender;
			_sessionGuid = sessionGuid;
		}

		public void Dispose() {
			throw new NotImplementedException("The start: client program, settings and storage, BusinessLogic, and the UI service");
		}
	}
}
