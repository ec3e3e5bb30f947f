/*
 * Runs each consumable through a fixed, ordered list of handlers, and later runs the user's
 * answers through the same list. EnqueueAction queues answers from any thread, and each
 * ProcessAsync call drains them. An answer is dropped once its action has left the action center's
 * pending list. Controller checks are passed on to the remedy action handler with the session's
 * identity provider added. DisposeAsync clears the queue, stops OTP tasks, removes the pending
 * actions and releases the provider handlers held by the renewal and password handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Hub of a signed-in session's prompts: hands consumables to the handlers, keeps the actions in
/// the action center, queues the user's answers and forwards checks to the controller.
/// </summary>
public class UserActionLifeCycleLogic : IAsyncDisposable
{
    private readonly IdentityProvider _identityProvider;
    private readonly IActionCenter _actionCenter;
    private readonly IRemedyActionHandler _remedyActionHandler;
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    /// <summary>
    /// ConsumeAsync and ProcessAsync walk this list in order, awaiting each handler before starting
    /// the next.
    /// </summary>
    private readonly List<UserActionLifeCycleHandler> _handlers;
    /// <summary>
    /// This handler and the next are kept as fields as well as in the list, because
    /// TokenRenewalResultAsync and DisposeAsync call them directly.
    /// </summary>
    private readonly RenewTokenHandler _renewTokenHandler;
    private readonly PasswordRemedyHandler _passwordRemedyHandler;
    /// <summary>
    /// Filled by EnqueueAction from any thread and drained only by ProcessAsync.
    /// </summary>
    private readonly ConcurrentQueue<IUserAction> _answers = new();
    /// <summary>
    /// Used only by GetActionWithLock, so it serializes concurrent id lookups made through that
    /// method.
    /// </summary>
    private readonly object _lock = new();

    public UserActionLifeCycleLogic(IdentityProvider identityProvider, IActionCenter actionCenter,
        IRemedyActionHandler remedyActionHandler, ProviderHandlerFactory providerHandlerFactory, Fido2Handler fido2Handler,
        ISettingsManager settingsManager, IDeviceClaimsHandler deviceClaimsHandler)
    {
        _identityProvider = identityProvider;
        _actionCenter = actionCenter;
        _remedyActionHandler = remedyActionHandler;
        _providerHandlerFactory = providerHandlerFactory;
        Fido2Handler = fido2Handler;
        // Both handlers are created before the list, so the fields and the list hold the same
        // instances.
        _renewTokenHandler = new RenewTokenHandler(this);
        _passwordRemedyHandler = new PasswordRemedyHandler(this);
        _handlers =
        [
            new MOTDHandler(this, settingsManager),
            new PasswordWarningRemedyHandler(this),
            new ProfileConfigurationUpdateHandler(this),
            new UnsupportedShortcutHandler(this),
            new DisplayMessageRemedyHandler(this),
            new ReasonRemedyHandler(this, deviceClaimsHandler),
            new OtpRemedyHandler(this),
            new MfaRenewalHandler(this),
            _passwordRemedyHandler,
            _renewTokenHandler
        ];
    }

    public Fido2Handler Fido2Handler { get; }

    /// <summary>
    /// Every handler sees the consumable; each takes only the kinds it knows.
    /// </summary>
    public async Task ConsumeAsync(IConsumable consumable, ConsumableProperties? props = null)
    {
        // Nothing here catches handler exceptions, so a throwing handler stops the loop, and the
        // exception reaches the caller.
        foreach (var handler in _handlers)
        {
            await handler.ConsumeAsync(consumable, props).ConfigureAwait(false);
        }
    }

    public async Task ConsumeAsync(IEnumerable<IConsumable> consumables)
    {
        // The sequence is copied before any handler runs, so it is enumerated only once.
        foreach (var consumable in consumables.ToList())
        {
            await ConsumeAsync(consumable).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Hands the answers queued since the last call to the handlers. An answer whose action is no
    /// longer pending (cancelled, or removed with its group) is dropped; one failing answer does
    /// not stop the others.
    /// </summary>
    public async Task ProcessAsync()
    {
        // Count is read once. With 3 answers queued and 2 more arriving during the loop, only the
        // first 3 are handled now, and the others wait for the next call.
        var count = _answers.Count;
        while (count-- > 0 && _answers.TryDequeue(out var action))
        {
            // The pending list is fetched again for every answer, so removals made while handling
            // an earlier answer are seen.
            if (!_actionCenter.GetPendingConsumerActions().Contains(action))
            {
                Log.Debug($"Answer for '{action.Id}' dropped: the action is no longer pending.");
                continue;
            }

            foreach (var handler in _handlers)
            {
                // A failure is logged, and the remaining handlers still get the same answer.
                try
                {
                    await handler.ProcessAsync(action).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.Error($"Processing the answer for '{action.Id}' failed: {e}");
                }
            }
        }
    }

    public Task RequestNewInputAsync(IUserAction action, bool processing = false)
    {
        // The flag is set on the action before it goes to the action center. The default false
        // clears a flag left from an earlier request.
        action.Processing = processing;
        return _actionCenter.RequestNewInputAsync(action);
    }

    public Task RemoveRequestAsync(IUserAction action)
    {
        return _actionCenter.RemoveRequestAsync(action);
    }

    public async Task RemoveRequestsAsync(Type type)
    {
        // PendingUserActions returns a copy, so removing actions inside the loop does not disturb
        // the enumeration.
        foreach (var action in PendingUserActions().Where(type.IsInstanceOfType))
        {
            await RemoveRequestAsync(action).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Queues an answer for the next ProcessAsync; may be called from any thread.
    /// </summary>
    public void EnqueueAction(IUserAction action)
    {
        _answers.Enqueue(action);
    }

    public bool GetActionWithLock(string id, out IUserAction? action)
    {
        lock (_lock)
        {
            // The lock only keeps concurrent callers of this method apart. Other action center
            // calls do not take it.
            action = _actionCenter.GetUserActionFromId(id);
        }

        return action != null;
    }

    /// <summary>
    /// An action's life ended (answered, removed or cancelled): the UI gets the current state.
    /// </summary>
    public void FinishUserActionListener()
    {
        _actionCenter.SendCurrentState();
    }

    /// <summary>
    /// Guid.Empty (or the session's own provider id) gives a handler for the session's provider;
    /// another id is looked up at the controller. Null when that fails.
    /// </summary>
    public ProviderHandler? CreateProviderHandler(Guid providerId)
    {
        // For example, both Guid.Empty and _identityProvider.Id give a handler for the session's
        // own provider without contacting the controller.
        if (providerId == Guid.Empty || providerId == _identityProvider.Id)
        {
            return _providerHandlerFactory.CreateProviderHandler(_identityProvider);
        }

        try
        {
            // An exception from the lookup or from the conversion is caught below and becomes
            // null.
            var provider = IdentityProvider.CreateDefaultProviderFromContract(_remedyActionHandler.FetchIdentityProviderById(providerId));
            return _providerHandlerFactory.CreateProviderHandler(provider);
        }
        catch (Exception e)
        {
            Log.Error($"No identity provider '{providerId}' for the prompt: {e.Message}");
            return null;
        }
    }

    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider, bool forLogin)
    {
        return _providerHandlerFactory.CreateProviderHandler(identityProvider, forLogin);
    }

    public bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
    {
        return _remedyActionHandler.InitializeOtpSeed(_identityProvider, providerId, out otpSeed);
    }

    public bool InitializeOnBoardingOtpSeed(out IOtpSeed otpSeed)
    {
        // A thrown exception and a null seed both end as false, so callers only need to check the
        // return value.
        try
        {
            otpSeed = _remedyActionHandler.InitializeOnBoardingOtpSeed(_identityProvider);
        }
        catch (Exception e)
        {
            Log.Error($"On-boarding OTP seed initialization failed: {e.Message}");
            otpSeed = null;
        }

        return otpSeed != null;
    }

    public Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IOtpSeed seed, string otp, Func<bool> isCanceled)
    {
        return _remedyActionHandler.ValidateOnBoardingOtpAsync(_identityProvider, seed, otp, isCanceled);
    }

    public Task ValidateOtpAsync(OtpRequestInformation info, Func<bool> isCanceled)
    {
        return _remedyActionHandler.ValidateOtpAsync(_identityProvider, info, isCanceled);
    }

    public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
    {
        return _remedyActionHandler.ValidateEnterPassword(info, out errorMessage);
    }

    public void ResetConnection()
    {
        _remedyActionHandler.ResetConnection();
    }

    public Task TokenRenewalResultAsync(ErrorMessage? errorMessage)
    {
        // The renewal result goes straight to the renewal handler, not through the handler list.
        return _renewTokenHandler.TokenRenewalResultAsync(errorMessage);
    }

    /// <summary>
    /// On sign-out: the session's prompts leave the action center and the provider handlers are
    /// released.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // The queue is cleared first, so no queued answer can still point at an action removed
        // below.
        _answers.Clear();
        foreach (var action in PendingUserActions())
        {
            // Push and FIDO2 seeds start a task on their OTP action, so that task is stopped
            // before the action is removed.
            if (action is OtpAction otp)
            {
                await otp.StopTaskAsync().ConfigureAwait(false);
            }

            await _actionCenter.RemoveRequestAsync(action).ConfigureAwait(false);
        }

        // Releases the provider handlers kept by the renewal and password handlers; only the
        // password handler's cleanup is awaited.
        _renewTokenHandler.CleanUpProviderHandler();
        await _passwordRemedyHandler.CleanUpProviderHandlerAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the action center's pending consumer actions that are IUserAction into a new list.
    /// </summary>
    private List<IUserAction> PendingUserActions() => _actionCenter.GetPendingConsumerActions().OfType<IUserAction>().ToList();
}
