/*
 * Wraps a VpnDriverCommunication channel as an IVpnDriver. Public calls such as Connect,
 * SynchronizeSiteConfig and GatewayDisconnected are forwarded to the channel, and the channel's
 * events come back out as this class's events. Two pieces of local state are kept: the Connected
 * flag and the last site configuration handed to the channel. The remembered config lets a
 * repeated synchronization with the same config be skipped. Incoming status and pause/resume
 * events update that state, and a disconnect or resume clears the remembered config so the next
 * synchronization deploys again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service.Interfaces;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriver : IVpnDriver
    {
        private bool _connected;
        /// <summary>
        /// True while SynchronizeSiteConfig is talking to the channel; it stays true when that call
        /// exits through the rethrown RpcException, because the reset at its end is skipped.
        /// </summary>
        public bool OutOfSync { get; private set; }

        public bool Connected
        {
            get => _connected;
            // Every assignment raises OnConnectionChanged, even when the value does not change, so
            // UnDeploy on an already disconnected driver still notifies subscribers.
            private set
            {
                _connected = value;
                OnConnectionChanged?.Invoke(_connected);
            }
        }

        public string DriverName => "VPN Driver";

        private readonly string _debugName;
        private readonly VpnDriverCommunication _communication;
        private readonly IPlatformTools _platformTools;

        public event ErrorDelegate OnError;
        public event SiteStatusChangedDelegate OnSiteStatusChanged;
        public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
        public event ConnectionChangedDelegate OnConnectionChanged;
        public event NetworkIdleStatusDelegate OnNetworkIdleStatus;

        /// <summary>
        /// Last config handed to the channel; null means nothing is known to be deployed, which
        /// makes the next SynchronizeSiteConfig call deploy or undeploy.
        /// </summary>
        private SiteConfig _synchronizedSiteConfig;

        public VpnDriver(ITextCommunicationFactory communicationFactory, IPlatformTools platformTools)
        {
            _debugName = DriverName;
            _communication = new VpnDriverCommunication(communicationFactory);
            _platformTools = platformTools;

            // The error handler is a lambda built by NotifyOnCommunicationError that forwards the
            // code and message to OnError.
            _communication.OnError += NotifyOnCommunicationError();
            _communication.OnStatusChanged += OnCommunicationStatusChanged;
            _communication.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
            _communication.OnSendToMessageReceived += NotifyOnControlChannelMessageReceived;
            _communication.OnSendToErrorReceived += NotifyOnControlChannelErrorReceived;
            _communication.OnPauseOrResumeReceived += OnPauseOrResumeReceived;
            _communication.OnNetworkIdleStatusReceived += NotifyOnNetworkIdleStatusReceived;
        }

        public void Dispose()
        {
            // Closes the channel before detaching from its events; Close itself does nothing when
            // the driver is not connected.
            Close();

            _communication.OnError -= NotifyOnCommunicationError();
            _communication.OnStatusChanged -= OnCommunicationStatusChanged;
            _communication.OnSiteStatusChanged -= NotifyOnSiteStatusChanged;
            _communication.OnSendToMessageReceived -= NotifyOnControlChannelMessageReceived;
            _communication.OnSendToErrorReceived -= NotifyOnControlChannelErrorReceived;
            _communication.OnPauseOrResumeReceived -= OnPauseOrResumeReceived;
            _communication.OnNetworkIdleStatusReceived -= NotifyOnNetworkIdleStatusReceived;
        }

        public void Close()
        {
            // Returning early means a repeated Close or Dispose makes no channel call and raises
            // no OnConnectionChanged event.
            if (!Connected)
            {
                return;
            }
            
            _communication.Close();
            
            Connected = false;
        }

        public void UnDeploy()
        {
            // The channel is asked to undeploy only when a config is remembered; the config is
            // forgotten and the flag reset either way.
            if (_synchronizedSiteConfig != null)
            {
                _communication.UnDeploy();
            }

            _synchronizedSiteConfig = null;

            Connected = false;
        }

        public void Connect()
        {
            _communication.Connect();

            // Set only after the channel's Connect returns, so an exception from Connect leaves
            // Connected unchanged.
            Connected = true;
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            _communication.SetLogLevel(logLevel);
        }

        public void LogExtraInfo()
        {
            _communication.LogExtraInfo();
        }

        public void SynchronizeSiteConfig(SiteConfig siteConfig)
        {
            // A config equal by == to the remembered one returns at once with no channel call and
            // no change to OutOfSync.
            if (_synchronizedSiteConfig == siteConfig) return;
            // Recorded before deploying; the RpcException handler below undoes this so the next
            // call with the same config tries again.
            _synchronizedSiteConfig = siteConfig;

            Log.Trace(_debugName.CreateCallerLog($"SiteConfig '{siteConfig}'."));

            OutOfSync = true;
            try
            {
                // A config with no sites is undeployed rather than deployed, e.g. Sites.Count == 0
                // calls UnDeploy on the channel.
                if (siteConfig.Sites.Count > 0)
                {
                    _communication.Deploy(siteConfig);
                }
                else
                {
                    _communication.UnDeploy();
                }
            }
            catch (RpcException)
            {
                _synchronizedSiteConfig = null;
                throw;
            }
            catch (OperationCanceledException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Synchronizing VPN failed. Reason '{e.Message}'."));
            }

            OutOfSync = false;
        }

        public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
        {
            // Each gateway is disconnected separately; a cancellation on one is logged and the
            // loop moves on, while any other exception ends the loop and propagates.
            foreach (var disconnectedSite in disconnectedSites)
            {
                try
                {
                    _communication.Disconnect(disconnectedSite);
                }
                catch (OperationCanceledException e)
                {
                    Log.Warn(_debugName.CreateCallerLog($"Disconnecting VPN failed. Reason '{e.Message}'."));
                }
            }
        }

        private ErrorDelegate NotifyOnCommunicationError()
        {
            return (VpnErrorCode code, string message) => OnError?.Invoke(code, message);
        }

        private void OnCommunicationStatusChanged(VpnDriverCommunicationStatus status)
        {
            // Any status report ends a pause; only Disconnected and Connected change the
            // connection flag, and other values leave it as it is.
            _platformTools.Pause = false;
            switch (status)
            {
                case VpnDriverCommunicationStatus.Disconnected:
                    // Forgetting the config means that after a reconnect, SynchronizeSiteConfig
                    // deploys again even when given the same config.
                    _synchronizedSiteConfig = null;
                    Connected = false;
                    break;
                case VpnDriverCommunicationStatus.Connected:
                    Connected = true;
                    break;
            }
        }

        private void OnPauseOrResumeReceived(bool pause)
        {
            _platformTools.Pause = pause;
            if (!pause)
            {
                // On resume the remembered config is dropped so the next synchronization deploys
                // again; a pause keeps it.
                _synchronizedSiteConfig = null;
            }
        }

        private void NotifyOnNetworkIdleStatusReceived(uint secondsIdle)
        {
            OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        private void NotifyOnSiteStatusChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            Log.Debug(sites.Statuses?.ToArrayString());
            // Subscribers get the full update first, and the loop below then reports each
            // disconnected site through OnControlChannelErrorReceived, e.g. statuses {A:
            // Connected, B: Disconnected} raise one error for B.
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);

            // A null status map has already been logged and forwarded, so there is no site to
            // report.
            if (sites.Statuses == null)
            {
                return;
            }

            foreach (var sitesStatus in sites.Statuses.Where(sitesStatus =>
                                                                 sitesStatus.Value.SiteState == SiteState.Disconnected))
            {
                OnControlChannelErrorReceived?.Invoke(sitesStatus.Key);
            }
        }

        private void NotifyOnControlChannelMessageReceived(string siteId, object message)
        {
            OnControlChannelMessageReceived?.Invoke(siteId, message);
        }

        private void NotifyOnControlChannelErrorReceived(string siteId)
        {
            OnControlChannelErrorReceived?.Invoke(siteId);
        }

        public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
        {
            _communication.SendToMessage(contract);
        }
    }
}
