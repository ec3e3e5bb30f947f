using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Vpn
{
    /// <summary>
    /// Turns what a VPN device knows of a site into the site status the session reads.
    /// </summary>
    public static class SiteConfigToDeploy
    {
        public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string? gatewayId, string? gatewayHost,
            string? gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string? natMode)
        {
            var siteStatus = new SiteStatus
            {
                Status = status switch
                {
                    VpnSiteStatus.Up => "connected",
                    VpnSiteStatus.Connecting => "connecting",
                    _ => "disconnected"
                },
                Gateway = gatewayId,
                Host = gatewayHost,
                Ip = gatewayIp,
                NatMode = natMode,
                VpnErrorCode = vpnErrorCode
            };
            return new Dictionary<string, SiteStatus> { [site] = siteStatus };
        }
    }
}
