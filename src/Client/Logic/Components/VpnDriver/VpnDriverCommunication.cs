using System;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Service.Interfaces;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Client end of the VPN driver protocol: requests go out through VpnRpc, and the driver's
    /// notifications come back through VpnDriverRpcService as these events.
    /// </summary>
    public class VpnDriverCommunication
    {
        private readonly ITextCommunicationFactory _communicationFactory;

        public event ErrorDelegate OnError;
        public event Action<VpnDriverCommunicationStatus> OnStatusChanged;
        public event SiteStatusChangedDelegate OnSiteStatusChanged;
        public event ControlChannelMessageReceivedDelegate OnSendToMessageReceived;
        public event ControlChannelErrorReceivedDelegate OnSendToErrorReceived;
        public event Action<bool> OnPauseOrResumeReceived;
        public event NetworkIdleStatusDelegate OnNetworkIdleStatusReceived;

        public VpnDriverCommunication(ITextCommunicationFactory communicationFactory)
        {
            _communicationFactory = communicationFactory;
        }

        public void Connect()
        {
            throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
        }

        public void Close()
        {
            throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
        }

        public void Deploy(SiteConfig siteConfig)
        {
            throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
        }

        public void UnDeploy()
        {
            throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
        }

        public void Disconnect(DisconnectedGateway disconnectedGateway)
        {
            throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
        }

        public void LogExtraInfo()
        {
            throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
        }

        public void SendToMessage(VpnDriverControlChannelMessageContract contract)
        {
            throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
        }
    }
}
