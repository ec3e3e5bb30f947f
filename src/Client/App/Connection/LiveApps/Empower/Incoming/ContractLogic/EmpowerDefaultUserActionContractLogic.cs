using System;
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
            throw new NotImplementedException("The start: client program, settings and storage, BusinessLogic, and the UI service");
        }

        protected override Task<EmpowerJsonRpcResult> ProcessAsync(RespondGenericContract contract,
            ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            throw new NotImplementedException("The start: client program, settings and storage, BusinessLogic, and the UI service");
        }
    }
}
