/*
 * Holds the client's timeout and interval values with their defaults, formats them for logging,
 * and creates a fresh increasing retry timer.
 */
using Shared.Base.Types;

namespace Shared.Client
{
    public struct TimeoutSettings
    {
        public int ConnectingStatusTimeout;
        public int ConnectionTimeout;
        public int LogicTimeout;
        public int RunScriptTimeout;
        public int DeviceClaimsUpdateInterval;
        public int GatewayLogoutTimeout;

        /// <summary>
        /// The parameter order differs from the field order: gatewayLogoutTimeout comes before
        /// deviceClaimsUpdateInterval. Because this is a struct, new TimeoutSettings() without
        /// arguments yields all zeros rather than these defaults.
        /// </summary>
        public TimeoutSettings(int connectingStatusTimeout = 25, int connectionTimeout = 10, int logicTimeout = 100,
            int runScriptTimeout = 10000, int gatewayLogoutTimeout = 5000, int deviceClaimsUpdateInterval = 300000)
        {
            ConnectingStatusTimeout = connectingStatusTimeout;
            ConnectionTimeout = connectionTimeout;
            LogicTimeout = logicTimeout;
            RunScriptTimeout = runScriptTimeout;
            DeviceClaimsUpdateInterval = deviceClaimsUpdateInterval;
            GatewayLogoutTimeout = gatewayLogoutTimeout;
        }

        /// <summary>
        /// The positional arguments follow the constructor's order, so 5000 is GatewayLogoutTimeout
        /// and 300000 is DeviceClaimsUpdateInterval, matching the constructor defaults.
        /// </summary>
        public static TimeoutSettings DefaultTimeouts => new TimeoutSettings(25, 10, 100, 10000, 5000,300000);

        public static RetryTimerIncreasing CreateBackoffTimeout()
        {
            // A new timer is returned on every call, so callers never share backoff state.
            return new RetryTimerIncreasing(1, 5, RetryTimer.Behavior.Inactive);
        }

        public override string ToString()
        {
            return $"ConnectingStatusTimeout {ConnectingStatusTimeout}, ConnectionTimeout {ConnectionTimeout}, " +
                   $"LogicTimeout {LogicTimeout}, RunScriptTimeout {RunScriptTimeout}, " +
                   $"DeviceClaimsUpdateInterval {DeviceClaimsUpdateInterval}, GatewayLogoutTimeout {GatewayLogoutTimeout}";
        }
    }
}
