/*
 * Handles an Empower request that creates a new profile from a URL. It records the auto-login
 * wish, builds the profile through the setup logic and returns the profile's outgoing contract as
 * the result. ErrorMessageException and InvalidOperationException become error results carrying
 * the exception message; other exceptions propagate.
 */
using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class SetMimeUrlContractLogic : EmpowerContractLogic<UrlContract>
    {
        public SetMimeUrlContractLogic(UrlContract contract) : base(contract)
        {
        }

        protected override async System.Threading.Tasks.Task<EmpowerJsonRpcResult> ProcessAsync(UrlContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            try
            {
                // Set before the profile is created, so the flag stays changed even when creation
                // then fails.
                statusProvider.ShouldAutoLogin = contract.AutoLogin;
                var profile = await statusProvider.SetupLogic.CreateNewProfileAsync(contract.Url).ConfigureAwait(false);
                var resultContract = profile.CreateOutgoingContract();
                return EmpowerJsonRpcResult.CreateResult(resultContract);
            }
            catch (ErrorMessageException e)
            {
                // The exception message is sent to the caller as is, so it must be suitable for
                // display.
                return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message);
            }
            catch (InvalidOperationException e)
            {
                return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message);
            }
        }

    }
}
