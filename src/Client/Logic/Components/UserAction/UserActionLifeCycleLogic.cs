using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Hub of a signed-in session's prompts: hands consumables to the handlers, keeps the actions in
/// the action center, queues the user's answers and forwards checks to the controller.
/// </summary>
public class UserActionLifeCycleLogic : IAsyncDisposable
{
    public Fido2Handler Fido2Handler =>
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");

    public Task ConsumeAsync(IConsumable consumable, ConsumableProperties? props = null)
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public Task ConsumeAsync(IEnumerable<IConsumable> consumables)
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public Task ProcessAsync()
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public Task RequestNewInputAsync(IUserAction action, bool processing = false)
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public Task RemoveRequestAsync(IUserAction action)
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public Task RemoveRequestsAsync(Type type)
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public void EnqueueAction(IUserAction action)
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public bool GetActionWithLock(string id, out IUserAction? action)
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public void FinishUserActionListener()
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public ProviderHandler? CreateProviderHandler(Guid providerId)
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider, bool forLogin)
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public bool InitializeOnBoardingOtpSeed(out IOtpSeed otpSeed)
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IOtpSeed seed, string otp, Func<bool> isCanceled)
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public Task ValidateOtpAsync(OtpRequestInformation info, Func<bool> isCanceled)
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public void ResetConnection()
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public Task TokenRenewalResultAsync(ErrorMessage? errorMessage)
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public ValueTask DisposeAsync()
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }
}
