using System;
using System.Threading.Tasks;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Controller
{
    public partial class ControllerLogic
    {
        /// <summary>
        /// The token and certificate work of one tick: controller initialisation, claims token
        /// refresh, update or renewal, entitlement and VPN certificate updates, the next CA check
        /// and scheduled device claim updates.
        /// </summary>
        private async Task InternalProcessAsync(Time currentTime)
        {
            throw new NotImplementedException("Connected session: sites, VPN driver, control channel, token renewal, network and idle");
        }
    }
}
