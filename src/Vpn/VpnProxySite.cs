using System.Text;
using Shared.Debug;
using Shared.Proxy;
using Shared.Utility.Json;

namespace Shared.Vpn
{
    /// <summary>
    /// One site of a proxy device: its addresses and routes from the deployment, and the gateway
    /// tunnel that the proxy engine uses.
    /// </summary>
    public class VpnProxySite
    {
        private readonly VpnSite _site;
        private readonly ProxyVpnDevice _device;
        private IntPtr _tunnel;

        public VpnProxySite(VpnSite site, ProxyVpnDevice device)
        {
            _site = site;
            _device = device;
        }

        public string? Name => _site.Name;
        public string? Ip4 => _site.Ip4;
        public string? Ip6 => _site.Ip6;

        /// <summary>
        /// -1 while the site is not registered in the proxy engine.
        /// </summary>
        public long ProxySiteId { get; set; } = -1;

        public IEnumerable<string> Routes => _site.Routes ?? new List<string>();
        public IEnumerable<string> ExcludedRoutes => _site.ExcludedRoutes ?? new List<string>();

        /// <summary>
        /// Routes the gateway hands out for an entitlement-based site; this tunnel learns none, so
        /// the list stays empty.
        /// </summary>
        public IEnumerable<string> DynamicRoutes => Array.Empty<string>();

        public IntPtr Tunnel => _tunnel;

        /// <summary>
        /// Opens the tunnel to the site's gateway with the highest weight and reports the site
        /// connecting, then up; the error code says why it failed.
        /// </summary>
        public VpnErrorCode Connect(string p12, string ca)
        {
            var gateway = _site.Gateways.OrderByDescending(g => g.Weight).FirstOrDefault();
            _device.SetSiteStatus(Name!, gateway?.Name, gateway?.Host, null, VpnSiteStatus.Connecting, VpnErrorCode.None);
            _tunnel = SdpProxyWrapper.sdp_tunnel_open(Serializer.ToJson(_site), p12, ca, out var error);
            if (_tunnel == IntPtr.Zero)
            {
                Log.Warn($"Tunnel to site '{Name}' failed: {(VpnErrorCode)error}");
                return (VpnErrorCode)error;
            }

            _device.SetSiteStatus(Name!, gateway?.Name, gateway?.Host, gateway?.Host, VpnSiteStatus.Up, VpnErrorCode.None);
            return VpnErrorCode.None;
        }

        public void CloseTunnel(bool wait)
        {
            var tunnel = _tunnel;
            _tunnel = IntPtr.Zero;
            if (tunnel != IntPtr.Zero)
            {
                SdpProxyWrapper.sdp_tunnel_close(tunnel);
            }
        }

        /// <summary>
        /// Ends the session with the gateway; the tunnel stays until CloseTunnel.
        /// </summary>
        public void Logout()
        {
            SdpProxyWrapper.sdp_tunnel_logout(_tunnel);
        }

        /// <summary>
        /// A control channel message to the site's gateway; false when the tunnel did not take it.
        /// </summary>
        public bool SendTo(string message)
        {
            return SdpProxyWrapper.sdp_tunnel_send(_tunnel, message);
        }

        /// <summary>
        /// A control packet of the tunnel: from the server it is a control channel message for the
        /// session, otherwise it goes to the server.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool fromServer)
        {
            var message = Encoding.UTF8.GetString(packet, 0, len);
            if (fromServer)
            {
                _device.SendTo(Name!, message);
            }
            else
            {
                SendTo(message);
            }
        }
    }
}
