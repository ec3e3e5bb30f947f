/*
 * Handles the Empower request that switches the active profile. It turns auto-login off, then
 * switches the profile. An InvalidOperationException from the switch becomes an error result
 * carrying its message.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class SetProfileContractLogic : EmpowerContractLogic<SetProfileContract>
    {
        public SetProfileContractLogic(SetProfileContract contract) : base(contract)
        {
        }

        protected override Task<EmpowerJsonRpcResult> ProcessAsync(SetProfileContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            try
            {
                // Cleared first so the switched-to profile does not log in on its own; it stays
                // cleared even if SwitchProfile throws.
                statusProvider.ShouldAutoLogin = false;
                statusProvider.SwitchProfile(contract.Profile);
                return Task.FromResult(EmpowerJsonRpcReturnCodes.GeneralSuccess);
            }
            catch (InvalidOperationException e)
            {
                return Task.FromResult(EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message));
            }
        }

    }
}
