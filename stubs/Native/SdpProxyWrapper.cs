// Stand-in for the product's native proxy engine (a local HTTP proxy with a PAC server that sends
// traffic through gateway tunnels) and for its gateway tunnels. It is a managed class with only the
// members ProxyVpnDevice and VpnProxySite call: it keeps the gateways, routes, DNS settings and PAC
// script it is given, logs each change through the log callback, reports its PAC URL through the
// PAC callback, and its run loop blocks until stopped; it opens no listener and carries no traffic.
// A tunnel checks the client certificate and the CA as a TLS handshake would, then relays the
// site's control channel to the gateways' stand-in at 127.0.0.1:GatewayRelayPort (the VPN driver
// stand-in, which keeps one gateway per deployed site); messages from the gateway come back through
// the control callback, a lost gateway through the close callback. With GatewayRelayPort 0 a
// tunnel has no gateway behind it: it opens, but carries no control channel message.
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Shared.Debug;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Proxy
{
    public static class SdpProxyWrapper
    {
        public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);
        public delegate void VpnCloseCallback(long id, IntPtr param);
        public delegate void ProxyLogCallback(string message, int level);
        public delegate void ProxyErrorCallback(string message, IntPtr param);
        public delegate void ProxyPacCallback(string pacUrl);

        /// <summary>
        /// Port on 127.0.0.1 of the gateways' stand-in that tunnels relay to; 0 = none.
        /// </summary>
        public static int GatewayRelayPort { get; set; }

        /// <summary>
        /// What one engine holds. Read it under lock (the engine changes it under the same lock).
        /// </summary>
        public class ProxyState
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
            public string PacUrl = string.Empty;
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

            internal void Log(string message) => LogCallback?.Invoke(message, (int)LogLevel.Info);
        }

        private static readonly Dictionary<IntPtr, ProxyState> States = new();
        private static readonly Dictionary<IntPtr, Tunnel> Tunnels = new();
        private static long _nextHandle = 1;

        public static IReadOnlyList<ProxyState> Proxies
        {
            get { lock (States) return States.Values.ToList(); }
        }

        private static ProxyState Get(IntPtr proxy)
        {
            lock (States) return States[proxy];
        }

        private static IntPtr NewHandle() => new(Interlocked.Increment(ref _nextHandle));

        public static IntPtr sdp_proxy_new()
        {
            var handle = NewHandle();
            lock (States) States[handle] = new ProxyState();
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

        public static void sdp_proxy_set_current_pac_script(IntPtr proxy, string script) => SetPacScript(proxy, script);

        public static void sdp_proxy_update_current_pac_script(IntPtr proxy, string script) => SetPacScript(proxy, script);

        private static void SetPacScript(IntPtr proxy, string script)
        {
            var p = Get(proxy);
            lock (p) p.CurrentPacScript = script;
            p.Log($"PAC script set ({script.Length} characters)");
        }

        public static void sdp_proxy_set_default_proxy(IntPtr proxy, string hostAndPort) => Get(proxy).DefaultProxy = hostAndPort;

        public static void sdp_proxy_add_noproxy_regexp(IntPtr proxy, string pattern) => Get(proxy).NoProxy.Add(pattern);

        /// <summary>
        /// Reports the PAC URL the engine would serve, then blocks until sdp_proxy_stop; returns 0.
        /// </summary>
        public static int sdp_proxy_run(IntPtr proxy)
        {
            var p = Get(proxy);
            p.PacUrl = $"http://{p.PacListenHost}:{p.PacListenPort}/sdp_proxy_pac_{proxy}";
            p.PacCallback?.Invoke(p.PacUrl);
            p.Stopped.Wait();
            return 0;
        }

        public static void sdp_proxy_stop(IntPtr proxy) => Get(proxy).Stopped.Set();

        public static void sdp_proxy_free(IntPtr proxy)
        {
            lock (States) States.Remove(proxy);
        }

        public static void sdp_proxy_reset(IntPtr proxy)
        {
            var p = Get(proxy);
            lock (p)
            {
                foreach (var id in p.Gateways.Keys) Detach(p, id);
                p.Gateways.Clear();
                p.Routes.Clear();
                p.DnsServers.Clear();
                p.DnsSearchDomains.Clear();
            }
            p.Log("reset: no gateway, route or DNS setting left");
        }

        public static long sdp_proxy_add_gateway(IntPtr proxy, string name, string ip4, string ip6, IntPtr tunnel,
            VpnCtrlCallback ctrlCallback, IntPtr ctrlParam, VpnCloseCallback closeCallback, IntPtr closeParam)
        {
            var p = Get(proxy);
            long id;
            lock (p)
            {
                id = p.NextGatewayId++;
                p.Gateways[id] = name;
            }
            p.Log($"gateway {id} added for site '{name}' ({ip4} {ip6})");

            Tunnel t;
            lock (Tunnels) Tunnels.TryGetValue(tunnel, out t);
            t?.Attach(p, id, ctrlCallback, ctrlParam, closeCallback, closeParam);
            return id;
        }

        public static void sdp_proxy_del_gateway(IntPtr proxy, long gatewayId)
        {
            var p = Get(proxy);
            lock (p)
            {
                Detach(p, gatewayId);
                p.Gateways.Remove(gatewayId);
                // A gateway's routes go with it.
                p.Routes.RemoveAll(route => route.SiteId == gatewayId);
            }
            p.Log($"gateway {gatewayId} removed with its routes");
        }

        private static void Detach(ProxyState p, long gatewayId)
        {
            lock (Tunnels)
            {
                foreach (var t in Tunnels.Values.Where(t => t.Proxy == p && t.GatewayId == gatewayId)) t.Attach(null, 0, null, IntPtr.Zero, null, IntPtr.Zero);
            }
        }

        public static void sdp_proxy_add_dns_server(IntPtr proxy, string server)
        {
            var p = Get(proxy);
            lock (p) p.DnsServers.Add(server);
            p.Log($"DNS server {server}");
        }

        public static void sdp_proxy_add_dns_search_domain(IntPtr proxy, string domain)
        {
            var p = Get(proxy);
            lock (p) p.DnsSearchDomains.Add(domain);
            p.Log($"DNS search domain {domain}");
        }

        public static void sdp_proxy_setup_dns_rewriter(IntPtr proxy, string servers, string domains)
        {
            var p = Get(proxy);
            lock (p)
            {
                p.RewriterServers = servers;
                p.RewriterDomains = domains;
            }
            p.Log($"DNS rewriter: servers '{servers}' domains '{domains}'");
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
            lock (p) p.Routes.Add((address, prefix, siteId, excluded));
            p.Log($"{(excluded ? "excluded route" : "route")} {address}/{prefix} via gateway {siteId}");
        }

        private static void RemoveRoute(IntPtr proxy, string address, string prefix, long siteId, bool excluded)
        {
            var p = Get(proxy);
            lock (p) p.Routes.Remove((address, prefix, siteId, excluded));
            p.Log($"{(excluded ? "excluded route" : "route")} {address}/{prefix} via gateway {siteId} removed");
        }

        /// <summary>
        /// Opens a tunnel for the site (VpnSite JSON) to its gateway; IntPtr.Zero and the reason
        /// (a VpnErrorCode) when it fails.
        /// </summary>
        public static IntPtr sdp_tunnel_open(string siteJson, string p12, string ca, out int error)
        {
            error = (int)CheckCertificates(p12, ca);
            if (error != (int)VpnErrorCode.None)
            {
                return IntPtr.Zero;
            }

            var site = JsonNode.Parse(siteJson)!;
            var tunnel = new Tunnel((string)site["name"]!);
            if (GatewayRelayPort != 0 && !tunnel.Open(site, p12, ca))
            {
                error = (int)VpnErrorCode.GatewayUnreachable;
                return IntPtr.Zero;
            }

            var handle = NewHandle();
            lock (Tunnels) Tunnels[handle] = tunnel;
            return handle;
        }

        /// <summary>
        /// Sends one control channel message (JSON) to the tunnel's gateway; false when none
        /// takes it.
        /// </summary>
        public static bool sdp_tunnel_send(IntPtr tunnel, string message)
        {
            Tunnel t;
            lock (Tunnels) Tunnels.TryGetValue(tunnel, out t);
            return t != null && t.Send(message);
        }

        /// <summary>
        /// Ends the gateway's session for the site.
        /// </summary>
        public static void sdp_tunnel_logout(IntPtr tunnel)
        {
            Tunnel t;
            lock (Tunnels) Tunnels.TryGetValue(tunnel, out t);
            t?.Logout();
        }

        public static void sdp_tunnel_close(IntPtr tunnel)
        {
            Tunnel t;
            lock (Tunnels) Tunnels.Remove(tunnel, out t);
            t?.Dispose();
        }

        /// <summary>
        /// What a TLS handshake with the gateway checks on the client's side: a client certificate
        /// with its key, valid now (a clock running behind fails here), and a readable CA.
        /// </summary>
        private static VpnErrorCode CheckCertificates(string p12, string ca)
        {
            try
            {
                using var client = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(p12), null);
                if (!client.HasPrivateKey || DateTime.Now < client.NotBefore || DateTime.Now > client.NotAfter)
                {
                    return VpnErrorCode.BadClientCertificate;
                }
            }
            catch (Exception e) when (e is FormatException or CryptographicException)
            {
                return VpnErrorCode.BadClientCertificate;
            }

            try
            {
                using var caCertificate = ca.Contains("-----BEGIN")
                    ? X509Certificate2.CreateFromPem(ca)
                    : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(ca));
            }
            catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
            {
                return VpnErrorCode.BadCACertificate;
            }

            return VpnErrorCode.None;
        }

        /// <summary>
        /// One site's tunnel: a link to the gateways' stand-in with only this site deployed. Its
        /// JSON-RPC methods are the stand-in's notifications.
        /// </summary>
        private class Tunnel : IDisposable
        {
            private readonly string _site;
            private readonly TaskCompletionSource<bool> _up = new(TaskCreationOptions.RunContinuationsAsynchronously);
            private TcpClient? _tcp;
            private JsonRpc? _rpc;
            private bool _lost;
            private bool _closed;
            private VpnCtrlCallback? _ctrl;
            private IntPtr _ctrlParam;
            private VpnCloseCallback? _close;
            private IntPtr _closeParam;

            public Tunnel(string site)
            {
                _site = site;
            }

            public ProxyState? Proxy { get; private set; }
            public long GatewayId { get; private set; }

            public bool Open(JsonNode site, string p12, string ca)
            {
                try
                {
                    _tcp = new TcpClient();
                    _tcp.Connect("127.0.0.1", GatewayRelayPort);
                    var stream = _tcp.GetStream();
                    _rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()), this);
                    _rpc.Disconnected += (_, _) => Lose();
                    _rpc.StartListening();
                    var deployment = new JsonObject { ["sites"] = new JsonArray(site.DeepClone()), ["vpnCertificate"] = p12, ["caCertificate"] = ca };
                    _rpc.InvokeWithParameterObjectAsync("deploy", deployment).Wait(TimeSpan.FromSeconds(10));
                    return _up.Task.Wait(TimeSpan.FromSeconds(10)) && !_lost;
                }
                catch (Exception e) when (e is SocketException or IOException or AggregateException or ObjectDisposedException)
                {
                    Log.Warn($"Tunnel for site '{_site}' could not be opened: {e.Message}");
                    Dispose();
                    return false;
                }
            }

            public void Attach(ProxyState? proxy, long gatewayId, VpnCtrlCallback? ctrl, IntPtr ctrlParam, VpnCloseCallback? close, IntPtr closeParam)
            {
                bool lost;
                lock (this)
                {
                    (Proxy, GatewayId, _ctrl, _ctrlParam, _close, _closeParam) = (proxy, gatewayId, ctrl, ctrlParam, close, closeParam);
                    lost = _lost;
                }
                if (lost) Lose();
            }

            public bool Send(string message)
            {
                if (_rpc == null || _lost) return false;
                try
                {
                    var contract = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["site-id"] = _site, ["message"] = JsonNode.Parse(message) };
                    _rpc.NotifyWithParameterObjectAsync("sendTo", contract).Wait(TimeSpan.FromSeconds(10));
                    return true;
                }
                catch (Exception e) when (e is AggregateException or ObjectDisposedException or System.Text.Json.JsonException)
                {
                    return false;
                }
            }

            public void Logout()
            {
                lock (this) _closed = true;
                try
                {
                    _rpc?.InvokeAsync("undeploy").Wait(TimeSpan.FromSeconds(10));
                }
                catch (Exception e) when (e is AggregateException or ObjectDisposedException)
                {
                    Log.Debug($"Tunnel for site '{_site}': logout not confirmed: {e.Message}");
                }
            }

            [JsonRpcMethod("siteStatusChanged", UseSingleObjectParameterDeserialization = true)]
            public void SiteStatusChanged(JsonNode parameters)
            {
                var status = (string?)parameters?["sites"]?["statuses"]?[_site]?["status"];
                if (status == "connected") _up.TrySetResult(true);
                else if (status == "disconnected" && _up.Task.IsCompleted) Lose();
            }

            /// <summary>
            /// A control channel message of the gateway, handed to the engine's control callback.
            /// </summary>
            [JsonRpcMethod("sendTo", UseSingleObjectParameterDeserialization = true)]
            public void SendTo(JsonNode contract)
            {
                VpnCtrlCallback? ctrl;
                long id;
                IntPtr param;
                lock (this) (ctrl, id, param) = (_ctrl, GatewayId, _ctrlParam);
                if (ctrl == null) return;
                var bytes = Encoding.UTF8.GetBytes(contract?["message"]?.ToJsonString() ?? "null");
                var buffer = Marshal.AllocHGlobal(bytes.Length);
                try
                {
                    Marshal.Copy(bytes, 0, buffer, bytes.Length);
                    ctrl(id, buffer, bytes.Length, param);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }

            /// <summary>
            /// The gateway went away: the engine's close callback runs once, on its own thread.
            /// </summary>
            private void Lose()
            {
                VpnCloseCallback? close;
                long id;
                IntPtr param;
                lock (this)
                {
                    _lost = true;
                    if (_closed || _close == null) return;
                    _closed = true;
                    (close, id, param) = (_close, GatewayId, _closeParam);
                }
                Task.Run(() => close(id, param));
            }

            public void Dispose()
            {
                lock (this) _closed = true;
                _rpc?.Dispose();
                _tcp?.Dispose();
            }
        }
    }
}
