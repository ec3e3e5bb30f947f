using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// The default response to a pending user action, and the lookup of that action by id that
    /// the other user-action responses share.
    /// </summary>
    public class EmpowerDefaultUserActionContractLogic : EmpowerContractLogic<RespondGenericContract>
    {
        public EmpowerDefaultUserActionContractLogic(RespondGenericContract contract) : base(contract)
        {
        }

        /// <summary>
        /// False, with the result to return, when no pending user action has the id.
        /// </summary>
        public static bool ValidateUserActionBase(string id, StatusProvider statusProvider, out IUserAction consumer, out EmpowerJsonRpcResult result)
        {
            consumer = id == null ? null : statusProvider.GetUserActionFromId(id);
            result = consumer == null ? EmpowerJsonRpcReturnCodes.UserActionNotFound : null;
            return consumer != null;
        }

        protected override async Task<EmpowerJsonRpcResult> ProcessAsync(RespondGenericContract contract,
            ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            if (!ValidateUserActionBase(contract?.Id, statusProvider, out var consumer, out var result))
            {
                return result;
            }

            await consumer.SubmitAsync().ConfigureAwait(false);
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
