using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Stream;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.Logic.Components.Ui;
using Shared.Communication;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.App.Connection.LiveApps.Empower {
	// Error responses sent to the remote party carry only code and message;
	// the exception data is stripped.
	public class NoStackTraceJsonRpc : StreamJsonRpc.JsonRpc {
		public NoStackTraceJsonRpc(IJsonRpcMessageHandler messageHandler, object target)
			: base(messageHandler, target) {
		}

		/// <summary>
		/// Data is cleared after the base details are built, so code and message stay the same.
		/// </summary>
		protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception) {
			var details = base.CreateErrorDetails(request, exception);
			details.Data = null;
			return details;
		}
	}

	public class EmpowerLiveApp : IDisposable {
		public event Action OnDisconnect;

		private readonly StreamJsonRpc.JsonRpc _jsonRpc;

		private object JsonRpcService { get; }
		private readonly EmpowerIncomingContractLogic _incomingContractLogic;
		private readonly EmpowerOutgoingContractLogic _outgoingContractLogic;


		[UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming", Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so SystemTextJsonFormatter's reflection-based serialization is preserved at runtime.")]
		public EmpowerLiveApp(ITextMessageCommunication communication, StatusProvider statusProvider, bool isWeb) {
			var sessionGuid = Guid.NewGuid();
			_incomingContractLogic = new EmpowerIncomingContractLogic(statusProvider);
			JsonRpcService = new EmpowerRpcService(statusProvider, _incomingContractLogic, isWeb, sessionGuid);

			// The JSON RPC communication calls for a client with a sink and a source. `communication`is a single object,
			// and doesn't have a sink property. So we wrap it twice and get a unified stream we can feed to jsonRpc.
			var communicationStream = communication.AsStream("EmpowerRpc");
			var handler = new NewLineDelimitedMessageHandlerWrapper(communicationStream, communicationStream, new SystemTextJsonFormatter());
			_jsonRpc = new NoStackTraceJsonRpc(handler, JsonRpcService) {
				// Target the same hardened profile the service (server) TextTransport uses. Two-dots: UntrustedData constrains specific fields; calling
				// ExceptionSettings.Apply<StreamJsonRpc.RemoteInvocationException>() would clobber that hardening.
				ExceptionOptions = ExceptionSettings.UntrustedData,
				TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource("Empower"),
			};
			_jsonRpc.Disconnected += JsonRpcOnDisconnected;

			var empowerContractSender = new EmpowerContractSender(_jsonRpc);
			_outgoingContractLogic = new EmpowerOutgoingContractLogic(statusProvider, empowerContractSender, sessionGuid);
		}

		private void JsonRpcOnDisconnected(object sender, JsonRpcDisconnectedEventArgs args) {
				// Stream errors and local disposal are normal ends and are not logged as failures;
				// listeners are still told.
				if (args is { Reason: not (DisconnectedReason.StreamError or DisconnectedReason.LocallyDisposed) })
					Log.Warn($"UI JSON-RPC connection has failed: '{args.Description}' ('{args.Reason}')");

				OnDisconnect?.Invoke();
		}

		public void Start() {
			_jsonRpc.StartListening();
		}

		/// <summary>Sends Ping to the UI</summary>
		/// <returns>
		/// Whether or not the UI can be hooked up to the BFC. It's supposed to respond
		/// almost immediately if the ui is connected as it's supposed to be local.
		/// </returns>
		[UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming", Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
		public async Task<bool> PingAsync(int timeoutMilliseconds) {

			try {
				using var tokenSource = CommunicationHelper.GetTimeoutTokenSource(timeoutMilliseconds);
				// Any failure or timeout counts as "not connected" and returns false.
				return await _jsonRpc.InvokeWithParameterObjectAsync<bool>("ping", new {}, tokenSource.Token);
			}
			catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// The contract logic is disposed before the RPC connection, so it stops before the channel
		/// closes.
		/// </summary>
		public void Dispose() {
			_incomingContractLogic.Dispose();
			_outgoingContractLogic.Dispose();
			_jsonRpc.Dispose();
		}
	}
}
