/*
 * Handles the Empower request that changes the locale. It passes the contract's locale to the
 * status provider and answers with the GeneralSuccess code rather than a boolean result. Any
 * exception from SetLocale is not caught here.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class SetLocaleContractLogic : EmpowerContractLogic<SetLocaleContract>
    {
        public SetLocaleContractLogic(SetLocaleContract contract) : base(contract)
        {
        }
        
        protected override Task<EmpowerJsonRpcResult> ProcessAsync(SetLocaleContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            statusProvider.SetLocale(contract.Locale);
            return Task.FromResult(EmpowerJsonRpcReturnCodes.GeneralSuccess);
        }
    }
}
