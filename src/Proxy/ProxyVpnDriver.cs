using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;
using System.Text.Json.Nodes;

namespace Shared.Proxy
{
    /// <summary>
    /// The session's VPN driver in proxy (Lite) mode: hands the session's site config to a
    /// ProxyVpnDevice and passes its site status and control channel messages back. Several
    /// sessions may share one device; only the one that deployed hears its status.
    /// </summary>
    public class ProxyVpnDriver : IVpnDriver
    {
        private readonly ProxyVpnDevice _device;
        private readonly object _lock = new();
        private SiteConfig _synchronizedSiteConfig;
        private Task _deploying = Task.CompletedTask;
        private bool _deployed;
        private bool _connected;

        public event SiteStatusChangedDelegate OnSiteStatusChanged;
        public event ErrorDelegate OnError;
        public event NetworkIdleStatusDelegate OnNetworkIdleStatus;
        public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
        public event ConnectionChangedDelegate OnConnectionChanged;

        public ProxyVpnDriver(ProxyVpnDevice device)
        {
            _device = device;
            _device.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
            _device.OnControlChannelMessageReceived += NotifyOnControlChannelMessageReceived;
            _device.OnControlChannelErrorReceived += NotifyOnControlChannelErrorReceived;
        }

        public bool OutOfSync => false;

        public string DriverName => "VPN Proxy Device";

        public bool Connected
        {
            get => _connected;
            private set
            {
                _connected = value;
                OnConnectionChanged?.Invoke(value);
            }
        }

        public void Connect()
        {
            _device.Connect();
            Connected = true;
        }

        public void Close()
        {
            if (Connected)
            {
                Connected = false;
            }
        }

        /// <summary>
        /// The device logs through Log at its own level.
        /// </summary>
        public void SetLogLevel(LogLevel logLevel)
        {
        }

        /// <summary>
        /// The device deploys on a thread of its own, one config after the other, since Deploy
        /// returns only once a site has connected or all have given up; a config replaced meanwhile
        /// is skipped. No site takes everything out of the device, and restores the OS proxy settings.
        /// </summary>
        public void SynchronizeSiteConfig(SiteConfig siteConfig)
        {
            if (_synchronizedSiteConfig == siteConfig) return;
            _synchronizedSiteConfig = siteConfig;
            Log.Trace($"SiteConfig '{siteConfig}'.");

            if (siteConfig.Sites.Count == 0)
            {
                Logout();
                return;
            }

            _deployed = true;
            var deploymentJson = Serializer.ToJson(siteConfig);
            lock (_lock)
            {
                _deploying = _deploying.ContinueWith(_ =>
                {
                    if (_synchronizedSiteConfig == siteConfig)
                    {
                        _device.Deploy(deploymentJson, siteConfig.VpnCertificate, siteConfig.CaCertificate);
                    }
                }, TaskScheduler.Default);
            }
        }

        public void UnDeploy()
        {
            _synchronizedSiteConfig = null;
            Logout();
            Connected = false;
        }

        private void Logout()
        {
            if (_deployed)
            {
                _device.Logout();
                _deployed = false;
            }
        }

        /// <summary>
        /// The gateways lost the session's sites: the device connects its sites again.
        /// </summary>
        public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
        {
            if (disconnectedSites.Count > 0 && _deployed)
            {
                _device.Restart();
            }
        }

        public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
        {
            _device.SendToServer(contract);
        }

        public void Dispose()
        {
            Close();
            _device.OnSiteStatusChanged -= NotifyOnSiteStatusChanged;
            _device.OnControlChannelMessageReceived -= NotifyOnControlChannelMessageReceived;
            _device.OnControlChannelErrorReceived -= NotifyOnControlChannelErrorReceived;
        }

        /// <summary>
        /// The device keeps changing its Sites object, so the session gets a copy. As from the
        /// driver service, a site that is down also ends its control channel.
        /// </summary>
        private void NotifyOnSiteStatusChanged(Sites sites, string ip4, string ip6)
        {
            if (!_deployed) return;
            var copy = Serializer.ToObject<Sites>(Serializer.ToJson(sites));
            OnSiteStatusChanged?.Invoke(copy, ip4, ip6);
            foreach (var site in copy.Statuses.Where(s => s.Value.SiteState == SiteState.Disconnected))
            {
                OnControlChannelErrorReceived?.Invoke(site.Key);
            }
        }

        private void NotifyOnControlChannelMessageReceived(string site, JsonNode message)
        {
            if (_deployed) OnControlChannelMessageReceived?.Invoke(site, message);
        }

        private void NotifyOnControlChannelErrorReceived(string siteId)
        {
            if (_deployed) OnControlChannelErrorReceived?.Invoke(siteId);
        }
    }
}
