using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.Interfaces
{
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
