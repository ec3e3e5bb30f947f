/*
 * Contract for a VPN driver: connecting, closing and undeploying, syncing site configuration,
 * setting the log level and reporting disconnected gateways. It raises events for site status,
 * errors and network idle state, and it inherits the control-channel communication members.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    public interface IVpnDriver : IDisposable, IVpnDriverControlChannelCommunication
    {
        public event SiteStatusChangedDelegate OnSiteStatusChanged;
        public event ErrorDelegate OnError;
        public event NetworkIdleStatusDelegate OnNetworkIdleStatus;
        public bool OutOfSync { get; }
        public string DriverName { get; }
        public void Connect();
        public void Close();
        public void UnDeploy();
        public void SynchronizeSiteConfig(SiteConfig siteConfig);
        public void SetLogLevel(LogLevel logLevel);
        /// <summary>
        /// The default body does nothing, so implementers need not override it.
        /// </summary>
        public void LogExtraInfo(){}
        public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites);
    }
}
