using System;
using System.IO;
using Shared.Base.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Keeps the session's VPN driver connected and in line with the wanted site config. The
    /// driver object belongs to the session and is reused on the next sign-in, so it is never
    /// disposed here.
    /// </summary>
    public class VpnDriverLogic : IDisposable
    {
        private readonly IVpnDriver _vpnDriver;
        private readonly SiteStatusProvider _siteStatusProvider;
        private readonly RetryTimer _connectRetryTimer = new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive);
        private readonly object _lock = new();
        private string _driverError;
        private bool _synchronized;

        public LogicStatus Status => _vpnDriver.Connected && _synchronized && !_vpnDriver.OutOfSync ? LogicStatus.Idle : LogicStatus.Working;

        public event NetworkIdleStatusDelegate OnNetworkIdleStatus;

        public VpnDriverLogic(IVpnDriver vpnDriver, SiteStatusProvider siteStatusProvider)
        {
            _vpnDriver = vpnDriver;
            _siteStatusProvider = siteStatusProvider;
            _vpnDriver.OnSiteStatusChanged += HandleSiteStatusChanged;
            _vpnDriver.OnNetworkIdleStatus += HandleNetworkIdleStatus;
            _vpnDriver.OnError += HandleError;
        }

        /// <summary>
        /// Connects when needed (retrying with back-off), then syncs the wanted config; a config
        /// the driver already has is not sent again. An error the driver reported is thrown as
        /// VpnDriverMalfunctionException, a driver of another version as
        /// ApiVersionIncompatibleException.
        /// </summary>
        public void Process(Time currentTime)
        {
            string driverError;
            lock (_lock)
            {
                driverError = _driverError;
                _driverError = null;
            }

            if (driverError != null)
            {
                throw new VpnDriverMalfunctionException(driverError);
            }

            if (!_vpnDriver.Connected)
            {
                _synchronized = false;
                if (!_connectRetryTimer.HasTimedOut(currentTime))
                {
                    return;
                }

                try
                {
                    _connectRetryTimer.RestartTimer(currentTime);
                    _vpnDriver.Connect();
                    _vpnDriver.SetLogLevel(Log.Level);
                    _connectRetryTimer.Reset();
                    Log.Info($"Connected to {_vpnDriver.DriverName}.");
                }
                catch (IOException e)
                {
                    Log.Warn($"Connecting to {_vpnDriver.DriverName} failed: {e.Message}");
                    return;
                }
            }

            try
            {
                _vpnDriver.SynchronizeSiteConfig(_siteStatusProvider.SiteConfig);
                _synchronized = true;
            }
            catch (Exception e) when (e is RpcException or IOException)
            {
                // The driver forgets the config on an RpcException, so the next tick sends it again.
                Log.Warn($"Synchronizing the site config with {_vpnDriver.DriverName} failed: {e.Message}");
                _synchronized = false;
            }
        }

        public void LogExtraInfo()
        {
            _vpnDriver.LogExtraInfo();
        }

        /// <summary>
        /// Takes the sites down and stops listening; the driver itself stays for the next sign-in.
        /// </summary>
        public void Dispose()
        {
            _vpnDriver.OnSiteStatusChanged -= HandleSiteStatusChanged;
            _vpnDriver.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
            _vpnDriver.OnError -= HandleError;
            try
            {
                _vpnDriver.UnDeploy();
                _vpnDriver.Close();
            }
            catch (Exception e)
            {
                Log.Warn($"Undeploying {_vpnDriver.DriverName} failed: {e.Message}");
            }
        }

        private void HandleSiteStatusChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            _siteStatusProvider.SetSiteStatus(sites, ip4, ip6);
        }

        private void HandleNetworkIdleStatus(uint secondsIdle)
        {
            OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        private void HandleError(VpnErrorCode code, string message)
        {
            Log.Error($"{_vpnDriver.DriverName} reported '{code}': {message}");
            lock (_lock)
            {
                _driverError = string.IsNullOrEmpty(message) ? code.ToString() : message;
            }
        }
    }
}
