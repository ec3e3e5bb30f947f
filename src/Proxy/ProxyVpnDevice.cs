/*
 * Runs a native SDP proxy on a background thread and drives it from managed code, turning VPN
 * deployments into proxy gateways, routes, DNS settings and operating-system PAC settings. Deploy
 * or Restart calls Redeploy, which starts one connect thread per site through ReconnectSite and
 * then waits until a site registers or every attempt ends. Each ConnectSite thread retries until
 * it connects, then registers the site as a native gateway and adds its routes. Native callbacks
 * come back through static delegates and map GCHandle pointers back to the device or site. A
 * generation counter and the _keepConnecting flag let Logout and redeploys cancel connect threads
 * that are still running.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Proxy
{
    public class ProxyVpnDevice : IVpnDevice
    {
        /// <summary>
        /// The delegates handed to native code are kept in static readonly fields so they stay
        /// reachable for as long as the native proxy may call them.
        /// </summary>
        private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;
        private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;
        private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
        private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
        private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;

        /// <summary>
        /// Status of each deployed site, keyed by site name; every read or write locks this object,
        /// and it is what the OnSiteStatusChanged event passes out.
        /// </summary>
        private readonly Sites _sites = new();
        /// <summary>
        /// Sites that are connected and registered as native gateways, keyed by site name; this is
        /// also the lock that guards _generation changes and the wait loop in Redeploy.
        /// </summary>
        private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new();

        private VpnDeployment? _vpnDeployment;
        /// <summary>
        /// True while Deploy or Restart is rebuilding sites, so VpnProxySiteClose does not
        /// reconnect a site that is being torn down on purpose.
        /// </summary>
        private bool _redeploying = false;
        private readonly object _redeployLock = new();

        private readonly IntPtr _proxyPtr;
        private readonly Thread _sdpProxyThread;
        /// <summary>
        /// These statics are shared by every instance because the static PAC callback
        /// ProxyPacUpdated reads and writes them; _currentOsProxyConfig holds the OS settings
        /// captured at construction, which Logout restores.
        /// </summary>
        private static OsProxyConfig _currentOsProxyConfig = null;
        private static string _currentPacUrl = string.Empty;
        private static bool _proxyPacUpdateDisabled = false;
        private readonly string _currentPacScript = string.Empty;
        private static IProxyAutoConfig _proxyAutoConfig;
        /// <summary>
        /// Cleared only by Logout with undeploy; connect loops, SleepWithCancellation and the
        /// Redeploy wait loop all stop when it is false, and Redeploy sets it back to true.
        /// </summary>
        private volatile bool _keepConnecting = true;
        /// <summary>
        /// Number of ConnectSite threads still running, changed only through Interlocked; Redeploy
        /// waits while it is above zero.
        /// </summary>
        private int _connectingSites;
        /// <summary>
        /// Raised by Logout and Redeploy under the _vpnProxySites lock; each connect thread keeps
        /// the value it started with and quits or unregisters once the value changes.
        /// </summary>
        private volatile int _generation;

        /// <summary>
        /// The raw deployment JSON and credentials from the last Deploy, used to skip a repeat call
        /// with identical arguments and read by connect threads as their credentials.
        /// </summary>
        private string? _jsonDeployment;
        private string? _p12;
        private string? _ca;
        private string? _ip4;
        private string? _ip6;
        private bool _proxyRunning;
        /// <summary>
        /// PAC script last pushed to the proxy from the deployment's policy URL, so the same script
        /// is not pushed again on every redeploy.
        /// </summary>
        private string _enforcePacScript = string.Empty;
        private const string _debugName = "VPN Proxy Device";
        private const string _dnsPolicyFallbackServer = "169.254.254.169";

        public event OnProxySiteStatusChangedDelegate? OnSiteStatusChanged;
        public event OnProxyControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
        public event OnProxyControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

        public ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig = null,
            string listenHost = "localhost",
            ushort listenPort = 3128,
            ushort listenPacScriptPort = 3198,
            sbyte maxListenPorts = 10)
        {
            // The handle lets the native error callback turn its param pointer back into this
            // instance.
            var thisHandle = GCHandle.Alloc(this);

            // The native proxy is created and fully configured here before SdpProxyLoop starts
            // running it on its own thread.
            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            // Both the proxy and the PAC server get a start port and a range of maxListenPorts
            // ports to try.
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(thisHandle));
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
            _proxyRunning = false;

            // Without a supplied implementation a NullProxyAutoConfig is used, so later calls on
            // _proxyAutoConfig never see null.
            _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
            _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();

            // Edge case. If our old sdp_proxy_pac dynamic PAC file is left over, we clean it up
            if (_currentOsProxyConfig.AutoConfigUrl.StartsWith($"http://{listenHost}:") && _currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
            {
                // Clearing a leftover auto-config URL that points at this listen host before the
                // PAC script is read means the captured script and the settings Logout restores
                // are the user's own, not this proxy's old PAC.
                _currentOsProxyConfig.AutoConfigUrl = "";
                _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }

            _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

            // The OS HTTP proxy becomes the upstream default only when it is enabled and is the
            // only proxy configured; with several proxies, no default is set.
            if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
            {
                Log.Info("Setting default proxy to use: " + _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
            }

            if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
            {
                // The OS bypass list is separated by ';'; the "<local>" token is skipped and every
                // other entry is handed to the proxy as a no-proxy regular expression.
                foreach (var exclude in _currentOsProxyConfig.ProxyOverride.Split(';'))
                {
                    if (exclude == "<local>") continue;
                    Log.Info("Not using any proxy for hostnames or IPs matching: " + exclude);
                    SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, exclude);
                }
            }

            Log.Info("Running Evsatix Sdp Proxy");
            // A background thread, so a blocked native run loop does not keep the process alive.
            _sdpProxyThread = new Thread(SdpProxyLoop) { IsBackground = true };
            _sdpProxyThread.Start();
        }

        ~ProxyVpnDevice()
        {
            // Stop, join and free only when the run loop is flagged as running; the join waits for
            // sdp_proxy_run to return after sdp_proxy_stop.
            if (_proxyRunning && _proxyPtr != IntPtr.Zero)
            {
                Log.Info("Stopping SdpProxy Loop Thread.");
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                Log.Info("Waiting for SdpProxy loop thread to stop.");
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                Log.Info("SdpProxy loop thread stopped.");
            }
        }

        public string? Ip6 => _ip6;
        public string? Ip4 => _ip4;
        public bool IsRedeploying => _redeploying;

        public void Connect()
        {
        }

        //
        // Handle packet from a server that should be sent to the client
        //
        protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
        {
            // param is the GCHandle of the VpnProxySite that ConnectSite allocated when it
            // registered the gateway.
            var handle = GCHandle.FromIntPtr(param);
            var vpnProxySite = (VpnProxySite)handle.Target!;

            Log.Debug($"Vpn Control Packet Received on site: '{vpnProxySite.Name}' ControlPacketLen: {len}");

            // The len bytes are copied from native memory into a managed array before the site
            // handles the packet.
            var packet = new byte[len];
            Marshal.Copy(buf, packet, 0, len);
            vpnProxySite.HandleControlPacket(packet, len, true);
        }

        //
        // Callback when a Vpn Gateway (Site) is closed
        //
        protected static void VpnProxySiteClose(long id, IntPtr param)
        {
            if (param != IntPtr.Zero)
            {
                // Here param is the device handle that ConnectSite passed next to
                // vpnCloseCallback, and id is the native gateway id used to find the site.
                var handle = GCHandle.FromIntPtr(param);
                var vpnProxyDevice = (ProxyVpnDevice)handle.Target!;
                var vpnProxySite = vpnProxyDevice.GetProxySiteByVpnId(id);

                // During a redeploy, closes are expected and ignored; otherwise the site is
                // reported Down and ReconnectSite removes its gateway and starts a new connect
                // thread.
                if (!vpnProxyDevice.IsRedeploying && vpnProxySite != null)
                {
                    Log.Info($"Vpn Site '{vpnProxySite.Name}' closed. Reconnecting.");
                    vpnProxyDevice.SetSiteStatus(vpnProxySite.Name, "", "", "", VpnSiteStatus.Down, VpnErrorCode.None);
                    vpnProxyDevice.ReconnectSite(vpnProxySite);
                }
            }
        }

        //
        // Error handling
        //
        protected static void ProxyError(string message, IntPtr param)
        {
            Log.Error(_debugName.CreateCallerLog("Error: " + message));
        }

        //
        // Logging
        //
        protected static void ProxyLog(string message, int level)
        {
            // The native level number is cast to LogLevel; a number that matches no case is logged
            // as a warning together with the message.
            switch ((LogLevel)level)
            {
                case LogLevel.Debug: Log.Debug(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Dump: Log.Dump(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Error: Log.Error(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Fatal: Log.Fatal(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Info: Log.Info(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Trace: Log.Trace(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Warn: Log.Warn(_debugName.CreateCallerLog(message ?? "")); break;
                default: Log.Warn(_debugName.CreateCallerLog("Invalid Log Level. Message: " + message)); break;
            }
        }

        //
        // Whenever the Proxy set up a new PAC file url, we update the operating system's settings on the fly
        //
        protected static void ProxyPacUpdated(string pacurl)
        {
            // An empty URL is ignored; a non-empty one is always remembered, even while updates
            // are disabled, so Redeploy can apply the latest one once it re-enables them.
            if (!string.IsNullOrEmpty(pacurl))
            {
                _currentPacUrl = pacurl;
                if (!_proxyPacUpdateDisabled)
                {
                    Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);
                    // The new config sets only the auto-config URL and its enabled flag.
                    var proxyNewConfig = new OsProxyConfig
                    {
                        AutoConfigUrl = pacurl,
                        IsAutoConfigUrlEnabled = true,
                    };
                    _proxyAutoConfig.SetOsProxyConfig(proxyNewConfig);
                }
            }
        }

        public VpnProxySite? GetProxySiteByVpnId(long id)
        {
            // Linear search on the native gateway id rather than on the site name key; returns
            // null when no registered site has that id.
            lock (_vpnProxySites)
            {
                foreach (var kvp in _vpnProxySites)
                {
                    if (kvp.Value.ProxySiteId == id) return kvp.Value;
                }
            }
            return null;
        }

        public bool WritePacket(byte[] pkt, int len)
        {
            Log.Info("WritePacket: Do Nothing");
            //we dont need to actually write anything
            return true;
        }

        public void SetSiteStatus(string site, string? gatewayId, string? gatewayHost, string? gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string? natMode = null)
        {
            // Before any deployment, status updates are dropped.
            if (_vpnDeployment == null)
            {
                // Not deployed yet, nothing to set status on.
                return;
            }
            Log.Info($"Update Site Status '{site}' - Status: {status}");
            lock (_sites)
            {
                // One site update may yield several status entries; each is merged into Statuses
                // by key, and listeners get the whole collection along with the current IPs.
                var siteStatus = SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode, natMode);
                foreach (var statusKeyValue in siteStatus)
                {
                    _sites.Statuses[statusKeyValue.Key] = statusKeyValue.Value;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4!, _ip6!);
            }
        }

        public void Deploy(string deploymentJson, string p12, string ca)
        {
            // A call with any null argument is logged and ignored, leaving the current deployment
            // in place.
            if (deploymentJson == null || p12 == null || ca == null)
            {
                Log.Warn($"Got bad deployment {deploymentJson} * {ca}");
                return;
            }

            // redeployment
            if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
            {
                return;
            }

            // When the strings differ, the parsed deployment is still compared by value, so a
            // change in formatting alone does not trigger a redeploy.
            var deployment = Serializer.ToObject<VpnDeployment>(deploymentJson)!;

            if (deployment.Equals(_vpnDeployment))
            {
                // Identical deployment, don't bother
                return;
            }

            lock (_redeployLock)
            {
                // _redeploying stays true for the whole synchronous Redeploy, which blocks until a
                // site registers or every connect attempt ends, and the finally resets it even if
                // Redeploy throws.
                _redeploying = true;
            }

            try
            {
                // The fields are set before Redeploy because the connect threads it starts read
                // _vpnDeployment, _p12 and _ca.
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                _vpnDeployment = deployment;

                Redeploy();
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        }

        public void SendToServer(VpnDriverControlChannelMessageContract contract)
        {
            var jsonMessage = Serializer.ToJson(contract);
            // The regex only cleans the log copy: for a string value, "claimsToken":"abc" becomes
            // "claimsToken":"*", and the same goes for the other two keys.
            var sanitized = Regex.Replace(
                jsonMessage,
                @"""(claimsToken|entitlementToken|untrustedClaimsToken)""[^""]*""[^""]*""",
                @"""$1"":""*""");

            var sent = false;
            // _vpnProxySites throws KeyNotFoundException for a site id that has not registered, as
            // when no deployment is loaded.
            lock (_vpnProxySites)
            {
                var site = _vpnProxySites[contract.SiteId];
                Log.Debug($"SendToServer / {site.Name} : {sanitized}");
                // Only the contract's Message is serialized and sent to the site; a failed send
                // raises the error event once the lock is released.
                sent = site.SendTo(Serializer.ToJson(contract.Message));
            }

            if (!sent)
            {
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        public void SendTo(string site, string msg)
        {
            Log.Debug("SendTo reply " + msg);
            // Replies from a site are parsed into a JsonNode and passed to listeners with the site
            // name.
            var jsonNode = Serializer.ToObject<JsonNode>(msg);
            OnControlChannelMessageReceived?.Invoke(site, jsonNode!);
        }

        public void Restart()
        {
            Log.Info("Restarting connection with all sites");

            // The check and the set happen under one lock, so of two concurrent Restart calls only
            // one starts a restart thread.
            lock (_redeployLock)
            {
                if (_redeploying)
                {
                    // System is already redeploying
                    return;
                }

                _redeploying = true;
            }

            var thread = new Thread(() =>
            {
                try
                {
                    // With undeploy false, Logout only logs, so the sites are torn down by the
                    // cleanup inside Redeploy; Redeploy(false) keeps the existing status entries.
                    Logout(false);
                    Thread.Sleep(1000);
                    Redeploy(false);

                }
                finally
                {
                    lock (_redeployLock)
                    {
                        _redeploying = false;
                    }
                }
            });
            thread.Start();
        }

        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout undeploy={undeploy}");
            // The deployment is copied into a local first, because _vpnDeployment is cleared
            // before its sites are walked.
            if (undeploy && _vpnDeployment != null)
            {
                var deployment = _vpnDeployment;
                // Clearing _keepConnecting first stops connect loops and the Redeploy wait loop
                // before the sites are removed.
                _keepConnecting = false;
                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null;
                _ip4 = null;
                _ip6 = null;

                lock (_vpnProxySites)
                {
                    // Bumping the generation makes any connect thread that registers a site after
                    // this point unregister it again instead of adding it.
                    _generation++;
                    Log.Debug("Sites Logout");
                    foreach (var site in deployment?.Sites ?? new List<VpnSite>())
                    {
                        if (_vpnProxySites.ContainsKey(site.Name))
                        {
                            var proxySite = _vpnProxySites[site.Name];
                            if (proxySite != null)
                            {
                                Log.Info($"Unregistering site '{site.Name}' from SdpProxy");
                                // Each registered site is removed from the native proxy, followed
                                // by a 500 ms pause, before its logout and tunnel close.
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, proxySite.ProxySiteId);
                                Thread.Sleep(500);
                                proxySite.Logout();
                                proxySite.CloseTunnel(true);
                            }
                        }
                    }
                    _vpnProxySites.Clear();
                }

                // Listeners first get every site marked disconnected; only after that are the
                // entries removed.
                MarkAllSitesDown();

                lock (_sites)
                {
                    _sites.Statuses.Clear();
                }

                // When the policy asks to keep its PAC URL after logout, that URL is written to
                // the OS; otherwise the settings captured at construction are restored.
                if (deployment!.ProxyAutoConfigUrlPersist && !string.IsNullOrEmpty(deployment.ProxyAutoConfigUrl))
                {
                    Log.Info("Leaving policy enforced settings to Proxy Auto Config Url: '" + deployment.ProxyAutoConfigUrl + "'");
                    var proxyNewConfig = new OsProxyConfig
                    {
                        IsAutoConfigUrlEnabled = true,
                        AutoConfigUrl = deployment.ProxyAutoConfigUrl,
                    };
                    _proxyAutoConfig.SetOsProxyConfig(proxyNewConfig);
                }
                else
                {
                    Log.Info("Restoring OS Proxy Settings.");
                    _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
                }
            }

            Log.Info("Logout finished");
        }

        private void MarkAllSitesDown()
        {
            lock (_sites)
            {
                // Each entry keeps its key but loses host, IP and NAT mode, and gets the
                // "disconnected" status with no error code.
                foreach (var statusEntry in _sites.Statuses)
                {
                    statusEntry.Value.Host = null;
                    statusEntry.Value.Ip = null;
                    statusEntry.Value.NatMode = null;
                    statusEntry.Value.Status = "disconnected";
                    statusEntry.Value.VpnErrorCode = VpnErrorCode.None;
                }

                OnSiteStatusChanged?.Invoke(_sites, _ip4!, _ip6!);
            }
        }

        private void Redeploy(bool newSites = true)
        {
            // Redeploy needs a deployment; Logout or a missing Deploy leave none, and then nothing
            // happens.
            if (_vpnDeployment == null)
            {
                Log.Warn("Deploy nothing");
                return;
            }

            lock (_sites)
            {
                // For a new deployment, the status table is rebuilt with one empty SiteStatus per
                // site, dropping sites that are no longer deployed.
                if (newSites)
                {
                    _sites.Statuses.Clear();
                    foreach (var site in _vpnDeployment.Sites)
                    {
                        _sites.Statuses[site.Name] = new SiteStatus();
                    }
                }
            }

            Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");
            string? ip4 = null;
            string? ip6 = null;
            // Turns connecting back on after an earlier Logout cleared it.
            _keepConnecting = true;

            // cleanup
            lock (_vpnProxySites)
            {
                // The generation bump makes connect threads from the previous round stop, and
                // those that register late unregister again; the native proxy is reset and the old
                // tunnels closed only when sites were registered.
                _generation++;
                if (_vpnProxySites.Count > 0)
                {
                    SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                    foreach (var previousSite in _vpnProxySites.Values)
                    {
                        previousSite.CloseTunnel(true);
                    }
                    _vpnProxySites.Clear();
                }
            }

            // The first non-null Ip4 and Ip6 across the sites, in deployment order, become the
            // device addresses.
            foreach (var site in _vpnDeployment.Sites)
            {
                if (ip4 == null)
                {
                    ip4 = site.Ip4;
                }

                if (ip6 == null)
                {
                    ip6 = site.Ip6;
                }

                Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");

                // Each site gets a fresh VpnProxySite, and ReconnectSite starts its connect
                // thread.
                var proxySite = new VpnProxySite(site, this);
                ReconnectSite(proxySite);

                _ip4 = ip4;
                _ip6 = ip6;
            }

            Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

            // Whenever we have routes in the proxy we disable the OS settings update for
            // proxy auto config script and enforce our own pac script.

            _proxyPacUpdateDisabled = true;
            // The do-while sleeps at least once, then repeats every 500 ms.
            var waiting = true;
            // Blocks until at least one site has registered in the proxy, until every site has
            // given up, or until Logout stops the deployment (which then ends here).
            do
            {
                lock (_vpnProxySites)
                {
                    waiting = _vpnProxySites.Count == 0 && _keepConnecting && _connectingSites > 0;
                }
                Thread.Sleep(500);
            } while (waiting);

            // After a Logout, DNS and PAC setup is skipped; when every site has given up, it still
            // runs with no sites registered.
            if (!_keepConnecting)
            {
                return;
            }

            var rewriteDns = false;
            var searchDomain = false;
            var dnsServers = new List<string>();
            var searchDomains = new List<string>();
            // Only entries without ':' (IPv4 servers) are added, and only when an IPv4 address was
            // assigned.
            foreach (var dns in _vpnDeployment.DnsServers ?? new List<string>())
            {
                if (dns.IndexOf(':') == -1 && _ip4 != null)
                {
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dns);
                    dnsServers.Add(dns);
                    Log.Info("Default DNS Server: " + dns);
                }
            }

            foreach (var domain in _vpnDeployment.SearchDomains ?? new List<string>())
            {
                string dnsServer = string.Empty;
                string dnsDomain = domain;
                if (domain.StartsWith("dns.server."))
                {
                    // dnsServer is <IP4>.<IP6>.<DOMAIN>
                    // dnsServer can be IP4.IP4.FQDN
                    // dnsServer can be IP6.FQDN
                    // dnsServer can be IP4.FQDN
                    rewriteDns = true;
                    var pos = "dns.server.".Length;
                    if (domain.IndexOf(':', pos) == -1)
                    {
                        // no IPv6 possible, we have either a single IPv4 or IPv4.IPv4
                        var i = 0;
                        var j = pos;
                        while (i < 4 && (j = domain.IndexOf('.', j + 1)) != -1)
                        {
                            i++;
                        }

                        dnsDomain = domain.Substring(j + 1);
                        dnsServer = domain.Substring(pos, j - pos);
                        // The full encoded string, prefix included, is what goes to the DNS
                        // rewriter.
                        searchDomains.Add(domain);
                    }
                    else
                    {
                        // IPv6 found, we have IPv6 or IP4.IPv6
                        var nextSepPos = domain.IndexOf('.', pos);
                        if (nextSepPos != -1)
                        {
                            // IPv4.IPv6
                            dnsDomain = domain.Substring(nextSepPos + 1);
                            dnsServer = domain.Substring(pos, nextSepPos - pos);
                            searchDomains.Add(domain);
                        }
                        else
                        {
                            // IPv6
                            dnsDomain = string.Empty;
                            Log.Warn("Invalid DNS Search Domain: " + domain);
                        }
                    }
                }

                // Plain search domains without the prefix skip the parsing above and keep an empty
                // dnsServer.
                if (dnsDomain != string.Empty)
                {
                    // An encoded domain of "default" adds its server as a default DNS server
                    // instead of a search domain.
                    if (dnsDomain == "default" && dnsServer != string.Empty)
                    {
                        // Special domain, add DNS server as default DNS server
                        Log.Info("Found special DNS domain .default");
                        Log.Info("Default DNS Server: " + dnsServer);
                        SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServer);
                        dnsServers.Add(dnsServer);
                    }
                    else if (dnsDomain == "nxdomain" && dnsServer != string.Empty)
                    {
                        // Special domain, ignore
                        Log.Info("Skipping special DNS domain .nxdomain");
                    }
                    else
                    {
                        searchDomain = true;
                        SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, dnsDomain);
                        if (dnsServer != string.Empty)
                        {
                            Log.Info("DNS Server " + dnsServer + " will be used for Domain: " + dnsDomain);
                        }
                        else
                        {
                            Log.Info("DNS Domain " + dnsDomain + " added");
                        }
                    }
                }
            }

            // The fallback constant is used only when no default server was collected, at least
            // one search domain was added, and an IPv4 address exists.
            if (dnsServers.Count == 0 & searchDomain && _ip4 != null)
            {
                // Search Domain found but no default DNS server. We use the fallback DNS server 169.254.254.169
                Log.Info("No default DNS Server configured. Using fallback DNS Server: " + _dnsPolicyFallbackServer);
                SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, _dnsPolicyFallbackServer);
                dnsServers.Add(_dnsPolicyFallbackServer);
            }

            var strDnsServers = string.Join(",", dnsServers);
            var strSearchDomains = string.Join(",", searchDomains);
            // The rewriter is set up only when at least one "dns.server." entry was found, and it
            // gets comma-joined lists.
            if (rewriteDns)
            {
                SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, strDnsServers, strSearchDomains);
            }
    
            _proxyPacUpdateDisabled = false;
            // Applies the latest PAC URL the proxy reported while updates were disabled; an empty
            // stored URL changes nothing.
            ProxyPacUpdated(_currentPacUrl);

            // Save Pac file content
            if (!string.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
            {
                Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);
                var enforcePac = new OsProxyConfig
                {
                    IsAutoConfigUrlEnabled = true,
                    AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl,
                };
                // The policy URL is turned into script text, which is pushed to the proxy only
                // when it differs from the last pushed script.
                var newPacScript = enforcePac.GetProxyAutoConfigScript();
                Log.Debug("Pac File Content " + newPacScript);
                if (_enforcePacScript != newPacScript)
                {
                    SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, newPacScript);
                    _enforcePacScript = newPacScript;
                }
            }
            else
            {
                // Resetting makes the policy script get pushed again if a policy URL comes back
                // later.
                _enforcePacScript = string.Empty;
            }
        }

        public void ReconnectSite(VpnProxySite site)
        {
            // After Logout, neither close callbacks nor Redeploy start new connect threads.
            if (_keepConnecting == false)
            {
                return;
            }

            // A site that is already registered as a gateway is removed from the proxy and its
            // tunnel closed before it connects again.
            if (site.ProxySiteId != -1)
            {
                // Remove from SdpProxy
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                Thread.Sleep(500);

                site.ProxySiteId = -1;
                site.CloseTunnel(true);

                Log.Info($"Reconnecting to Site: '{site.Name}'");
            }

            // The counter is raised before the thread starts, so the Redeploy wait loop cannot see
            // zero while this site is still about to connect.
            Interlocked.Increment(ref _connectingSites);
            // The current generation is captured here, so a redeploy or logout after this point
            // ends the new thread's loop.
            var generation = _generation;
            var thread = new Thread(() =>
            {
                try
                {
                    ConnectSite(site, generation);
                }
                finally
                {
                    Interlocked.Decrement(ref _connectingSites);
                }
            })
            { IsBackground = true };
            thread.Start();

            // The 50 ms pause spaces out thread starts when many sites reconnect at once.
            Thread.Sleep(50);
        }

        private void ConnectSite(VpnProxySite site, int generation)
        {
            if (_vpnDeployment == null)
            {
                Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
                return;
            }

            // Copies of the credentials taken once up front, so a Logout that clears the fields
            // mid-loop cannot pass null to Connect.
            var localP12 = _p12;
            var localCa = _ca;

            // Validate credentials are still available
            if (localP12 == null || localCa == null)
            {
                Log.Info("Credentials cleared. Aborting connection to site " + site.Name);
                return;
            }

            var sslRetries = 0;
            const int maxSslRetries = 5;
            // Retries until connected, until Logout clears _keepConnecting or until a sign-out or
            // redeploy starts a new generation. Non-certificate errors retry every 2 s with no
            // limit; certificate errors retry every 5 s, at most 5 times.
            while (_keepConnecting && generation == _generation)
            {
                // Each pass is one connection attempt; the errors below decide whether and how
                // long to wait before the next one.
                var errorCode = site.Connect(localP12, localCa);
                if (errorCode == VpnErrorCode.None)
                {
                    Log.Info($"Site '{site.Name}' connected. Registering in SdpProxy");
                    // These handles become the param values of the control-packet and close
                    // callbacks, letting the static callbacks find this site and device.
                    var siteHandle = GCHandle.Alloc(site);
                    var thisHandle = GCHandle.Alloc(this);
                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(
                        _proxyPtr,
                        site.Name ?? "",
                        site.Ip4 ?? "",
                        site.Ip6 ?? "",
                        site.Tunnel,
                        vpnCtrlCallback, GCHandle.ToIntPtr(siteHandle),
                        vpnCloseCallback, GCHandle.ToIntPtr(thisHandle)
                    );
                    Log.Info($"Site '{site.Name}' registered in SdpProxy");

                    lock (_vpnProxySites)
                    {
                        // A site of an earlier generation is taken out again.
                        if (generation != _generation)
                        {
                            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                            site.CloseTunnel(true);
                            return;
                        }
                        // From here on, the site is visible to GetProxySiteByVpnId, SendToServer
                        // and the Redeploy wait loop.
                        _vpnProxySites[site.Name!] = site;
                    }

                    Log.Info($"Registering routes for '{site.Name}'");

                    // Default static routes
                    foreach (var route in site.Routes)
                    {
                        var split = route.Split('/');
                        if ((split[0].IndexOf(':') == -1 && site.Ip4 != null)
                        || (split[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug($"Site '{site.Name}' Static route: " + route);
                        }
                    }

                    // Excluded routes (blacklist)
                    foreach (var route in site.ExcludedRoutes)
                    {
                        var split = route.Split('/');
                        if ((split[0].IndexOf(':') == -1 && site.Ip4 != null)
                        || (split[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, route);
                            Log.Debug($"Site '{site.Name}' Excluded route: " + route);
                        }
                    }

                    // Dynamic routes
                    foreach (var route in site.DynamicRoutes)
                    {
                        var split = route.Split('/');
                        if ((split[0].IndexOf(':') == -1 && site.Ip4 != null)
                        || (split[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug($"Site '{site.Name}' Dynamic route: " + route);
                        }
                    }
                    // After a successful registration, the retry loop ends.
                    break;
                }

                // Check for retriable SSL errors (likely clock skew)
                if (errorCode == VpnErrorCode.BadClientCertificate ||
                    errorCode == VpnErrorCode.BadServerCertificate ||
                    errorCode == VpnErrorCode.BadCACertificate ||
                    errorCode == VpnErrorCode.ServerNameError ||
                    errorCode == VpnErrorCode.CrlMissing ||
                    errorCode == VpnErrorCode.CrlCertRevoked)
                {
                    // These errors are counted: attempts 1 to 5 wait 5 s and retry, and the sixth
                    // failure marks the site Down with that error code and gives up, so a lasting
                    // certificate error makes six Connect calls.
                    sslRetries++;
                    if (sslRetries <= maxSslRetries)
                    {
                        Log.Warn($"SSL Error ({errorCode}) while connecting with site. Certificate errors can be caused by expired certificates, clock skew or network issues. Retrying connection. Attempt {sslRetries}/{maxSslRetries}");
                        // Wait longer between SSL retries
                        if (!SleepWithCancellation(5000))
                        {
                            return;
                        }
                        continue;
                    }
                    else
                    {
                        Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                        SetSiteStatus(site.Name!, null, null, null, VpnSiteStatus.Down, errorCode);
                        return;
                    }
                }

                // Any other error waits 2 s and retries with no limit; a false result means Logout
                // stopped connecting.
                if (!SleepWithCancellation(2000))
                {
                    return;
                }
            }
        }

        public void AddSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                // The route must contain '/': the part before it is passed as the address and the
                // part after as the prefix.
                var split = route.Split('/');
                Log.Debug($"Adding route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, split[0], split[1], siteId);
            }
        }

        public void AddSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                // Same address/prefix split as AddSiteRoute, but the range is added as an
                // exclusion for that gateway.
                var split = route.Split('/');
                Log.Debug($"Adding Excluded route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, split[0], split[1], siteId);
            }
        }

        public void RemoveSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                // Removes a route added by AddSiteRoute; the address and prefix must match the
                // ones used when it was added.
                var split = route.Split('/');
                Log.Debug($"Removing route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, split[0], split[1], siteId);
            }
        }

        public void RemoveSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                // Removes an exclusion added by AddSiteExcludedRoute, with the same address/prefix
                // split.
                var split = route.Split('/');
                Log.Debug($"Removing Excluded route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, split[0], split[1], siteId);
            }
        }

        private void SdpProxyLoop()
        {
            // The flag stays true while sdp_proxy_run blocks this thread, and the finalizer reads
            // it to decide whether to stop the proxy.
            _proxyRunning = true;
            if (_proxyPtr != IntPtr.Zero)
            {
                if (SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
                {
                    // Logged: an exception on this background thread would end the process.
                    Log.Error("SdpProxy Aborted!");
                }
            }
            _proxyRunning = false;
        }

        // Sleep in small increments, checking for cancellation
        private bool SleepWithCancellation(int milliseconds)
        {
            while (milliseconds > 0 && _keepConnecting)
            {
                // Sleeps in slices of at most 100 ms, so 5000 ms becomes 50 slices and a Logout is
                // noticed within about 100 ms.
                var sleep = Math.Min(100, milliseconds);
                Thread.Sleep(sleep);
                milliseconds -= sleep;
            }
            // Returns true only if connecting is still wanted, whether or not the full time
            // elapsed.
            return _keepConnecting;
        }
    }
}
