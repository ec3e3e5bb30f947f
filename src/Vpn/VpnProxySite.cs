using Shared.Proxy;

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

        public IEnumerable<string> DynamicRoutes =>
            throw new NotImplementedException("Proxy (Lite) mode: ProxyVpnDevice joined as the session's driver");

        public IntPtr Tunnel =>
            throw new NotImplementedException("Proxy (Lite) mode: ProxyVpnDevice joined as the session's driver");

        public VpnErrorCode Connect(string p12, string ca)
        {
            throw new NotImplementedException("Proxy (Lite) mode: ProxyVpnDevice joined as the session's driver");
        }

        public void CloseTunnel(bool wait)
        {
            throw new NotImplementedException("Proxy (Lite) mode: ProxyVpnDevice joined as the session's driver");
        }

        public void Logout()
        {
            throw new NotImplementedException("Proxy (Lite) mode: ProxyVpnDevice joined as the session's driver");
        }

        public bool SendTo(string message)
        {
            throw new NotImplementedException("Proxy (Lite) mode: ProxyVpnDevice joined as the session's driver");
        }

        public void HandleControlPacket(byte[] packet, int len, bool fromServer)
        {
            throw new NotImplementedException("Proxy (Lite) mode: ProxyVpnDevice joined as the session's driver");
        }
    }
}
