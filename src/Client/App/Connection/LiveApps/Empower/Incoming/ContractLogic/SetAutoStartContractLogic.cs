/*
 * Handles the Empower request that sets the auto-start option. It passes the contract flag to the
 * status provider and answers with a plain true result rather than the GeneralSuccess code used by
 * some sibling handlers.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class SetAutoStartContractLogic : EmpowerContractLogic<SetAutoStartContract>
    {
        public SetAutoStartContractLogic(SetAutoStartContract contract) : base(contract)
        {
        }
        
        protected override Task<EmpowerJsonRpcResult> ProcessAsync(SetAutoStartContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            statusProvider.SetAutoStart(contract.AutoStart);
            return Task.FromResult(EmpowerJsonRpcResult.CreateResult(true));
        }
    }
}
