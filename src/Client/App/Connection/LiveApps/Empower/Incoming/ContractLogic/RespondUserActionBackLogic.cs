/*
 * Handles an incoming Empower request that responds to a pending user action. It looks up the
 * action's consumer by the contract id, clears that consumer's error message and pushes the
 * current state to the action center. If validation fails, it returns the validation's own result
 * instead.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondUserActionBackLogic : EmpowerContractLogic<RespondGenericContract>
    {
        public RespondUserActionBackLogic(RespondGenericContract contract) : base(contract)
        {
        }

        protected override Task<EmpowerJsonRpcResult> ProcessAsync(RespondGenericContract contract,
            ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            // On failure, the helper supplies the JSON-RPC result to return, so no consumer is
            // touched and no state is sent.
            if (!EmpowerDefaultUserActionContractLogic.ValidateUserActionBase(contract.Id, statusProvider, out var consumer, out var result))
            {
                return Task.FromResult(result);
            }

            // The error is removed before SendCurrentState so the pushed state no longer carries
            // it.
            consumer.RemoveErrorMessage();
            actionCenter.SendCurrentState();
            return Task.FromResult(EmpowerJsonRpcReturnCodes.GeneralSuccess);
        }
    }
}
