/*
 * Handles the Empower request confirming user approval. It awaits the setup logic's acceptance of
 * the pending approval, then answers with the GeneralSuccess code. Exceptions from the acceptance
 * are not caught here, so they reach the caller.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class VerifyUserApprovalContractLogic : EmpowerContractLogic<VerifyUserApprovalContract>
    {
        public VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : base(contract)
        {
        }

        protected override async Task<EmpowerJsonRpcResult> ProcessAsync(VerifyUserApprovalContract contract,
            ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            await statusProvider.SetupLogic.AcceptUserApprovalAsync().ConfigureAwait(false);
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
