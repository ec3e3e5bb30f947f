using Shared.Client.Logic.Components.VpnDriver.Contracts;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// JSON-RPC target for the notifications the VPN driver service sends to the client. Each one
    /// is handed to VpnDriverCommunication, which raises it as its event.
    /// </summary>
    public class VpnDriverRpcService
    {
        private readonly VpnDriverCommunication _communication;

        public VpnDriverRpcService(VpnDriverCommunication communication)
        {
            _communication = communication;
        }

        /// <summary>
        /// The whole params object is deserialized into the contract, instead of being mapped to
        /// method parameters by name.
        /// </summary>
        [JsonRpcMethod("siteStatusChanged", UseSingleObjectParameterDeserialization = true)]
        public void SiteStatusChanged(SiteStatusChangedContract contract)
        {
            // Missing sites become an empty set, so handlers never get null.
            _communication.RaiseSiteStatusChanged(contract.Sites ?? new Sites.Types.Sites(), contract.Ip4, contract.Ip6);
        }

        [JsonRpcMethod("sendTo", UseSingleObjectParameterDeserialization = true)]
        public void SendTo(VpnSendToContract contract)
        {
            _communication.RaiseSendToMessageReceived(contract.siteId, contract.message);
        }

        [JsonRpcMethod("sendToError", UseSingleObjectParameterDeserialization = true)]
        public void SendToError(SendToErrorContract contract)
        {
            _communication.RaiseSendToErrorReceived(contract.SiteId);
        }

        /// <summary>
        /// Takes no parameters, so no single-object deserialization is set.
        /// </summary>
        [JsonRpcMethod("pause")]
        public void Pause()
        {
            // Pause and resume raise one event: true for pause, false for resume.
            _communication.RaisePauseOrResume(true);
        }

        [JsonRpcMethod("resume")]
        public void Resume()
        {
            _communication.RaisePauseOrResume(false);
        }

        [JsonRpcMethod("networkIdleStatus", UseSingleObjectParameterDeserialization = true)]
        public void NetworkIdleStatus(NetworkIdleStatusContract contract)
        {
            _communication.RaiseNetworkIdleStatus(contract.SecondsIdle);
        }

        [JsonRpcMethod("error", UseSingleObjectParameterDeserialization = true)]
        public void Error(DriverErrorContract contract)
        {
            _communication.RaiseError(contract.Code, contract.Message);
        }
    }
}
