/*
 * Handles the Empower request that reports the client's environment. It forwards locale, OS,
 * version, device id, browser and host from the contract to the status provider in one call. It
 * answers with the GeneralSuccess code and catches no exceptions.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class SetSystemInformationContractLogic : EmpowerContractLogic<SetSystemInformationContract>
    {
        public SetSystemInformationContractLogic(SetSystemInformationContract contract) : base(contract)
        {
        }

        protected override Task<EmpowerJsonRpcResult> ProcessAsync(SetSystemInformationContract contract,
            ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            statusProvider.SetSystemInformation(contract.Locale, contract.Os, contract.Version, contract.DeviceId, contract.Browser, contract.Host);
            return Task.FromResult(EmpowerJsonRpcReturnCodes.GeneralSuccess);
        }
    }
}
