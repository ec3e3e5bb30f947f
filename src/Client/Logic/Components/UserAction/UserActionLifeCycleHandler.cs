/*
 * Base class for user-action handlers: ConsumeAsync turns incoming consumables into user actions,
 * and ProcessAsync reacts to submitted ones; both do nothing by default. RequestActionAsync either
 * merges display properties and group ids into an already active action with the same id, or sets
 * them on the new action, wires its state and cancel events, and shows it.
 * ShowSuccessfulFeedbackAsync and RemoveCancelledActionAsync end an action by removing it and
 * calling FinishUserActionListener.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public abstract class UserActionLifeCycleHandler
{
    protected readonly UserActionLifeCycleLogic Logic;

    protected UserActionLifeCycleHandler(UserActionLifeCycleLogic logic)
    {
        Logic = logic;
    }

    public virtual Task ConsumeAsync(IConsumable action, ConsumableProperties? props)
    {
        return Task.CompletedTask;
    }
    
    public virtual Task ProcessAsync(IUserAction action)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// When both props and groupIds are null nothing changes, and no new input is requested.
    /// </summary>
    private async Task UpdateConsumablePropsAsync(IUserAction action, ConsumableProperties? props,
        List<string>? groupIds)
    {
        var updated = false;
        if (props is not null)
        {
            action.ShowFullscreen = props.ShowFullscreen;
            // An empty or null display name keeps the action's current Source.
            action.Source = string.IsNullOrEmpty(props.DisplayName) ? action.Source : props.DisplayName;
            action.Dismissable = props.Dismissible;
            updated = true;
        }

        if (groupIds != null)
        {
            // Adds only ids not already present, so repeated requests never duplicate a group id.
            foreach (var groupId in groupIds.Where(groupId => !action.GroupIds.Contains(groupId)))
                action.GroupIds.Add(groupId);
            // A non-null but empty list still counts as an update and re-shows the action.
            updated = true;
        }

        if (!updated)
        {
            return;
        }
        // Passes the action's Processing flag so a busy action stays busy when it is shown again.
        await Logic.RequestNewInputAsync(action, action.Processing).ConfigureAwait(false);

        // Fullscreen is shown only once: with ShowFullscreen true, the action is requested twice,
        // first fullscreen and then again with the flag cleared.
        if (props is not { ShowFullscreen: true })
        {
            return;
        }

        action.ShowFullscreen = false;
        await Logic.RequestNewInputAsync(action).ConfigureAwait(false);
    }
    
    protected async Task RequestActionAsync(IUserAction action, ConsumableProperties? props)
    {
        // If an action with this id is already active, the new instance is dropped; only its props
        // and group ids are merged into the active one, and no events are wired.
        if (Logic.GetActionWithLock(action.Id, out var activeAction))
        {
            await UpdateConsumablePropsAsync(activeAction!, props, action.GroupIds).ConfigureAwait(false);
            return;
        }

        // Group ids are passed as null because the new action already carries its own.
        await UpdateConsumablePropsAsync(action, props, null).ConfigureAwait(false);

        action.OnStateUpdated += () =>
        {
            switch (action.State)
            {
                case ActionState.UserInputReceived:
                    // Marks the action busy before queuing it with Logic, so later re-shows keep
                    // it in the processing state.
                    action.Processing = true;
                    Logic.EnqueueAction(action);
                    break;
                case ActionState.Done:
                    Logic.FinishUserActionListener();
                    break;
            }
        };
        action.OnCancelAsync += async () => await RemoveCancelledActionAsync(action).ConfigureAwait(false);

        await InitiateActionAsync(action).ConfigureAwait(false);
    }

    protected virtual Task InitiateActionAsync(IUserAction action)
    {
        return Logic.RequestNewInputAsync(action);
    }

    protected async Task RemoveCancelledActionAsync(IUserAction action)
    {
        // Inserts spaces between words of the type name, e.g. "PasswordExpirationAction" becomes
        // "Password Expiration Action" and "XMLAction" becomes "XML Action".
        var actionName = Regex.Replace(action.GetType().Name, @"([a-z](?=[A-Z])|[A-Z](?=[A-Z][a-z]))", "$1 ");
        Log.Info($"{actionName} with message '{action.Message}' has been cancelled by the user.");
        await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
        Logic.FinishUserActionListener();
    }

    protected async Task ShowSuccessfulFeedbackAsync(IUserAction action)
    {
        action.ShowSuccessfulCheck = true;
        await Logic.RequestNewInputAsync(action)
            .ConfigureAwait(false);

        // Removal runs about two seconds later without the caller waiting; this method returns
        // once the check mark is requested.
        _ = Task.Delay(2000)
            .ContinueWith(async _ =>
            {
                await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
                Logic.FinishUserActionListener();
            }, TaskScheduler.Default);
    }
}
