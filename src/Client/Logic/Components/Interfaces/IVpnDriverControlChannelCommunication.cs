using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Interfaces
{
    public delegate void SiteStatusChangedDelegate(Sites.Types.Sites sites, string ip4, string ip6);

    public delegate void ErrorDelegate(VpnErrorCode code, string message);

    public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

    public delegate void ControlChannelMessageReceivedDelegate(string siteId, object message);

    public delegate void ControlChannelErrorReceivedDelegate(string siteId);

    public delegate void ConnectionChangedDelegate(bool connected);

    /// <summary>
    /// Carries the control channel messages of every site over the VPN driver link.
    /// </summary>
    public interface IVpnDriverControlChannelCommunication
    {
        bool Connected { get; }
        event ConnectionChangedDelegate OnConnectionChanged;
        event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
        void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract);
    }
}
