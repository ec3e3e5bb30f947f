/*
 * Handles the Empower request that turns automatic SAML on or off. It passes the contract flag to
 * the status provider and answers with a plain true result rather than the GeneralSuccess code
 * used by some sibling handlers.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class SetAutoSamlContractLogic : EmpowerContractLogic<SetAutoSamlContract>
    {
        public SetAutoSamlContractLogic(SetAutoSamlContract contract) : base(contract)
        {
        }
        
        protected override Task<EmpowerJsonRpcResult> ProcessAsync(SetAutoSamlContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            statusProvider.SetAutoSaml(contract.AutoSaml);
            return Task.FromResult(EmpowerJsonRpcResult.CreateResult(true));
        }
    }
}
