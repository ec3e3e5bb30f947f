using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower {
	/// <summary>
	/// Target of the UI's JSON-RPC requests. The session guid marks which UI connection an external
	/// login came from; isWeb opens the calls only a web UI makes.
	/// </summary>
	public class EmpowerRpcService {
		private readonly StatusProvider _statusProvider;
		private readonly EmpowerIncomingContractLogic _incomingContractLogic;
		private readonly bool _isWeb;
		private readonly Guid _sessionGuid;

		public EmpowerRpcService(StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic, bool isWeb, Guid sessionGuid) {
			_statusProvider = statusProvider;
			_incomingContractLogic = incomingContractLogic;
			_isWeb = isWeb;
			_sessionGuid = sessionGuid;
		}
	}
}
