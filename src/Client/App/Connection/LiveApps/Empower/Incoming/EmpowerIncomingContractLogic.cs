using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
    /// <summary>
    /// Runs the contract logic of the requests one UI connection sends. Any exception of the
    /// logic (NotImplementedException included) comes back as an error result, so the channel
    /// stays up; after Dispose every request is refused.
    /// </summary>
    public class EmpowerIncomingContractLogic : IDisposable
    {
        private readonly StatusProvider _statusProvider;
        private volatile bool _disposed;

        public EmpowerIncomingContractLogic(StatusProvider statusProvider)
        {
            _statusProvider = statusProvider;
        }

        public Task<EmpowerJsonRpcResult> ProcessAsync(IEmpowerContractLogic logic)
        {
            return ProcessAsync(logic.GetType().Name, logic.ExecuteAsync);
        }

        /// <summary>
        /// Runs a request that has no contract logic class of its own.
        /// </summary>
        public async Task<EmpowerJsonRpcResult> ProcessAsync(string name, Func<StatusProvider, Task<EmpowerJsonRpcResult>> logic)
        {
            if (_disposed)
            {
                return EmpowerJsonRpcReturnCodes.Disposed;
            }

            try
            {
                return await logic(_statusProvider).ConfigureAwait(false) ?? EmpowerJsonRpcReturnCodes.GeneralSuccess;
            }
            catch (Exception e)
            {
                Log.Warn($"UI request '{name}' failed: {e.GetType().Name}: {e.Message}");
                return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message);
            }
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }

    public interface IEmpowerContractLogic
    {
        Task<EmpowerJsonRpcResult> ExecuteAsync(StatusProvider statusProvider);
    }

    /// <summary>
    /// The logic of one UI request, holding its contract. ProcessAsync gets the pending login
    /// action and the action center of the current session.
    /// </summary>
    public abstract class EmpowerContractLogic<T> : IEmpowerContractLogic
    {
        protected EmpowerContractLogic(T contract)
        {
            Contract = contract;
        }

        protected T Contract { get; }

        public Task<EmpowerJsonRpcResult> ExecuteAsync(StatusProvider statusProvider)
        {
            return ProcessAsync(Contract, statusProvider.GetPendingConsumerActions().FindFirstLoginAction(), statusProvider, statusProvider.ActionCenter);
        }

        protected abstract Task<EmpowerJsonRpcResult> ProcessAsync(T contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter);
    }
}
