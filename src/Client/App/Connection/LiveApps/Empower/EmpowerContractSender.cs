/*
 * Turns outgoing contracts into JSON-RPC notifications on a shared JsonRpc connection. Each public
 * method only picks the wire method name, so SendWeblink and SendSamlLink send the same contract
 * type under different names. Notifications carry no response, so callers get no result back.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Debug;
using System;
using System.Threading.Tasks;
using Shared.Communication;
using Microsoft.VisualStudio.Threading;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower {
	public class EmpowerContractSender {
		private StreamJsonRpc.JsonRpc _jsonRpc;

		public EmpowerContractSender(StreamJsonRpc.JsonRpc jsonRpc) {
			_jsonRpc = jsonRpc;
		}

		public void SendSetModel(SetModelContract contract) => SendContract("setModel", contract);

		public void SendStoredSettings(StoredSettingsContract storedSettingsContract) => SendContract("storedSettings",
			storedSettingsContract);

		public void SendWeblink(WeblinkContract weblinkContract) => SendContract("webLink", weblinkContract);

		public void SendSamlLink(WeblinkContract weblinkContract) => SendContract("samlLink", weblinkContract);

		[System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming", Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
		private void SendContract(string method, object contract) {
			try
			{
				using var timeoutTokenSource = CommunicationHelper.GetTimeoutTokenSource();
				_jsonRpc.NotifyWithParameterObjectAsync(method, contract).WithCancellation(timeoutTokenSource.Token);
			}
			catch (Exception e) when (e is System.IO.IOException or TaskCanceledException or AggregateException)
			{
				Log.Error("Sending empower contract failed: " + e.Message);
			}
		}
	}
}
