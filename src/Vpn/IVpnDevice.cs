using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Proxy;

namespace Shared.Vpn
{
    /// <summary>
    /// An in-process VPN device: takes a deployment, reports site status and carries the control
    /// channel messages of its sites.
    /// </summary>
    public interface IVpnDevice
    {
        event OnProxySiteStatusChangedDelegate? OnSiteStatusChanged;
        event OnProxyControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
        event OnProxyControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

        string? Ip4 { get; }
        string? Ip6 { get; }

        void Connect();
        bool WritePacket(byte[] pkt, int len);
        void SetSiteStatus(string site, string? gatewayId, string? gatewayHost, string? gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string? natMode = null);
        void Deploy(string deploymentJson, string p12, string ca);
        void SendToServer(VpnDriverControlChannelMessageContract contract);
        void SendTo(string site, string msg);
        void Restart();
        void Logout(bool undeploy = true);
        void ReconnectSite(VpnProxySite site);
        void AddSiteRoute(long siteId, string route);
        void AddSiteExcludedRoute(long siteId, string route);
        void RemoveSiteRoute(long siteId, string route);
        void RemoveSiteExcludedRoute(long siteId, string route);
    }
}
