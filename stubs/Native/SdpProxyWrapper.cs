// Stand-in for the product's native proxy engine (a local HTTP proxy with a PAC server that sends
// traffic through gateway tunnels). It is a managed class with only the members ProxyVpnDevice
// calls: it keeps the settings it is given and its run loop blocks until stopped; it opens no
// listener and carries no traffic.
using System.Collections.Concurrent;

namespace Shared.Proxy
{
    public static class SdpProxyWrapper
    {
        public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);
        public delegate void VpnCloseCallback(long id, IntPtr param);
        public delegate void ProxyLogCallback(string message, int level);
        public delegate void ProxyErrorCallback(string message, IntPtr param);
        public delegate void ProxyPacCallback(string pacUrl);

        private class Proxy
        {
            public readonly ManualResetEventSlim Stopped = new(false);
            public string ListenHost = string.Empty;
            public string PacListenHost = string.Empty;
            public ushort ListenPort;
            public ushort PacListenPort;
            public sbyte MaxListenPorts;
            public sbyte MaxPacListenPorts;
            public ProxyLogCallback? LogCallback;
            public ProxyErrorCallback? ErrorCallback;
            public IntPtr ErrorParam;
            public ProxyPacCallback? PacCallback;
            public string CurrentPacScript = string.Empty;
            public string DefaultProxy = string.Empty;
            public readonly List<string> NoProxy = new();
            public readonly Dictionary<long, string> Gateways = new();
            public readonly List<string> DnsServers = new();
            public readonly List<string> DnsSearchDomains = new();
            public readonly List<(string Address, string Prefix, long SiteId, bool Excluded)> Routes = new();
            public string RewriterServers = string.Empty;
            public string RewriterDomains = string.Empty;
            public long NextGatewayId = 1;
        }

        private static readonly ConcurrentDictionary<IntPtr, Proxy> Proxies = new();
        private static long _nextHandle = 1;

        private static Proxy Get(IntPtr proxy) => Proxies[proxy];

        public static IntPtr sdp_proxy_new()
        {
            var handle = new IntPtr(Interlocked.Increment(ref _nextHandle));
            Proxies[handle] = new Proxy();
            return handle;
        }

        public static void sdp_proxy_set_listen_host(IntPtr proxy, string host) => Get(proxy).ListenHost = host;

        public static void sdp_proxy_set_pac_listen_host(IntPtr proxy, string host) => Get(proxy).PacListenHost = host;

        public static void sdp_proxy_set_listen_port_range(IntPtr proxy, ushort port, sbyte maxPorts)
        {
            Get(proxy).ListenPort = port;
            Get(proxy).MaxListenPorts = maxPorts;
        }

        public static void sdp_proxy_set_pac_listen_port_range(IntPtr proxy, ushort port, sbyte maxPorts)
        {
            Get(proxy).PacListenPort = port;
            Get(proxy).MaxPacListenPorts = maxPorts;
        }

        public static void sdp_proxy_set_logcallback(IntPtr proxy, ProxyLogCallback callback, int level) => Get(proxy).LogCallback = callback;

        public static void sdp_proxy_set_errorcallback(IntPtr proxy, ProxyErrorCallback callback, IntPtr param)
        {
            Get(proxy).ErrorCallback = callback;
            Get(proxy).ErrorParam = param;
        }

        public static void sdp_proxy_set_paccallback(IntPtr proxy, ProxyPacCallback callback) => Get(proxy).PacCallback = callback;

        public static void sdp_proxy_set_current_pac_script(IntPtr proxy, string script) => Get(proxy).CurrentPacScript = script;

        public static void sdp_proxy_update_current_pac_script(IntPtr proxy, string script) => Get(proxy).CurrentPacScript = script;

        public static void sdp_proxy_set_default_proxy(IntPtr proxy, string hostAndPort) => Get(proxy).DefaultProxy = hostAndPort;

        public static void sdp_proxy_add_noproxy_regexp(IntPtr proxy, string pattern) => Get(proxy).NoProxy.Add(pattern);

        /// <summary>
        /// Blocks until sdp_proxy_stop; returns 0.
        /// </summary>
        public static int sdp_proxy_run(IntPtr proxy)
        {
            Get(proxy).Stopped.Wait();
            return 0;
        }

        public static void sdp_proxy_stop(IntPtr proxy) => Get(proxy).Stopped.Set();

        public static void sdp_proxy_free(IntPtr proxy) => Proxies.TryRemove(proxy, out _);

        public static void sdp_proxy_reset(IntPtr proxy)
        {
            var p = Get(proxy);
            lock (p)
            {
                p.Gateways.Clear();
                p.Routes.Clear();
                p.DnsServers.Clear();
                p.DnsSearchDomains.Clear();
            }
        }

        public static long sdp_proxy_add_gateway(IntPtr proxy, string name, string ip4, string ip6, IntPtr tunnel,
            VpnCtrlCallback ctrlCallback, IntPtr ctrlParam, VpnCloseCallback closeCallback, IntPtr closeParam)
        {
            var p = Get(proxy);
            lock (p)
            {
                var id = p.NextGatewayId++;
                p.Gateways[id] = name;
                return id;
            }
        }

        public static void sdp_proxy_del_gateway(IntPtr proxy, long gatewayId)
        {
            var p = Get(proxy);
            lock (p)
            {
                p.Gateways.Remove(gatewayId);
            }
        }

        public static void sdp_proxy_add_dns_server(IntPtr proxy, string server)
        {
            var p = Get(proxy);
            lock (p)
            {
                p.DnsServers.Add(server);
            }
        }

        public static void sdp_proxy_add_dns_search_domain(IntPtr proxy, string domain)
        {
            var p = Get(proxy);
            lock (p)
            {
                p.DnsSearchDomains.Add(domain);
            }
        }

        public static void sdp_proxy_setup_dns_rewriter(IntPtr proxy, string servers, string domains)
        {
            Get(proxy).RewriterServers = servers;
            Get(proxy).RewriterDomains = domains;
        }

        public static void sdp_proxy_add_route(IntPtr proxy, string address, string prefix, long siteId) =>
            AddRoute(proxy, address, prefix, siteId, false);

        public static void sdp_proxy_add_excluded_route(IntPtr proxy, string address, string prefix, long siteId) =>
            AddRoute(proxy, address, prefix, siteId, true);

        public static void sdp_proxy_del_route(IntPtr proxy, string address, string prefix, long siteId) =>
            RemoveRoute(proxy, address, prefix, siteId, false);

        public static void sdp_proxy_del_excluded_route(IntPtr proxy, string address, string prefix, long siteId) =>
            RemoveRoute(proxy, address, prefix, siteId, true);

        private static void AddRoute(IntPtr proxy, string address, string prefix, long siteId, bool excluded)
        {
            var p = Get(proxy);
            lock (p)
            {
                p.Routes.Add((address, prefix, siteId, excluded));
            }
        }

        private static void RemoveRoute(IntPtr proxy, string address, string prefix, long siteId, bool excluded)
        {
            var p = Get(proxy);
            lock (p)
            {
                p.Routes.Remove((address, prefix, siteId, excluded));
            }
        }
    }
}
