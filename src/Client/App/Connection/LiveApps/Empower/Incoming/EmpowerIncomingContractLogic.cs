using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
    /// <summary>
    /// Runs the contract logic of the requests one UI connection sends.
    /// </summary>
    public class EmpowerIncomingContractLogic : IDisposable
    {
        private readonly StatusProvider _statusProvider;

        public EmpowerIncomingContractLogic(StatusProvider statusProvider)
        {
            _statusProvider = statusProvider;
        }

        public void Dispose()
        {
            throw new NotImplementedException("The start: client program, settings and storage, BusinessLogic, and the UI service");
        }
    }

    /// <summary>
    /// The logic of one UI request, holding its contract. ProcessAsync gets the pending login
    /// action and the action center of the current session.
    /// </summary>
    public abstract class EmpowerContractLogic<T>
    {
        protected EmpowerContractLogic(T contract)
        {
            Contract = contract;
        }

        protected T Contract { get; }

        protected abstract Task<EmpowerJsonRpcResult> ProcessAsync(T contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter);
    }
}
