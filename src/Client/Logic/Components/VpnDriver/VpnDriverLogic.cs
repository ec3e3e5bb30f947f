using System;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Keeps the session's VPN driver connected and in line with the wanted site config.
    /// </summary>
    public class VpnDriverLogic : IDisposable
    {
        public LogicStatus Status => throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");

        public event NetworkIdleStatusDelegate OnNetworkIdleStatus;

        public void Process(Time currentTime)
        {
            throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
        }

        public void LogExtraInfo()
        {
            throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
        }

        public void Dispose()
        {
            throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
        }
    }
}
