/*
 * Asks the user to apply a profile configuration update and applies it in the background, with at
 * most one stored update and one running apply task. ConsumeAsync stores the latest update and
 * requests the fixed-id prompt only when no such prompt is active; a later update replaces the
 * stored one without a new prompt. ProcessAsync starts the apply on the first submission, then
 * re-enqueues the action until the task ends. On success it removes the prompt; on failure it
 * re-prompts with an error and keeps the update for a retry.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class ProfileConfigurationUpdateHandler : UserActionLifeCycleHandler
{
    /// <summary>
    /// Latest update received. It is null before any update arrives and after one is applied
    /// successfully.
    /// </summary>
    private ProfileConfigurationUpdateConsumable? _profileConfigurationUpdate;
    /// <summary>
    /// Apply task for the current attempt. It is null before the first submission, after the task
    /// finishes, and whenever a new prompt is created.
    /// </summary>
    private Task? _applyConfigurationTask;

    public ProfileConfigurationUpdateHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }


    public override async Task ConsumeAsync(IConsumable consumable, ConsumableProperties props)
    {
        if (consumable is not ProfileConfigurationUpdateConsumable profileConfigurationUpdate)
        {
            return;
        }

        // A prompt removed meanwhile (aborted or cancelled) leaves a stored update behind; a new one
        // is then prompted for again.
        if (_profileConfigurationUpdate is null || !Logic.GetActionWithLock(ProfileConfigurationUpdateAction.FixedId, out _))
        {
            Log.Info("Creating update profile configuration action");
            _profileConfigurationUpdate = profileConfigurationUpdate;
            // Drops any earlier task so the new prompt starts a fresh apply.
            _applyConfigurationTask = null;
            await RequestActionAsync(new ProfileConfigurationUpdateAction(), props).ConfigureAwait(false);
        }
        else
        {
            Log.Debug("Updating existing update profile configuration action");
            _profileConfigurationUpdate = profileConfigurationUpdate;
        }
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is not ProfileConfigurationUpdateAction profileConfigurationUpdateAction ||
            _profileConfigurationUpdate is null)
        {
            return;
        }

        // The ??= keeps repeated calls while the task runs polling the same task instead of
        // starting another one.
        _applyConfigurationTask ??= Task.Run(async () =>
        {
            Log.Info("Trigger profile configuration update");
            await _profileConfigurationUpdate.ApplyProfileConfigurationAsync();
            // Clears any error left from an earlier failed attempt before the prompt is removed.
            profileConfigurationUpdateAction.ErrorMessage = null;
        });

        // This is checked right after the task may have started, so the first call usually finds
        // it still running and goes to the else branch.
        if (_applyConfigurationTask.IsCompletedSuccessfully)
        {
            Log.Info("Profile configuration update successfully applied");
            _profileConfigurationUpdate = null;
            _applyConfigurationTask = null;
            await Logic.RemoveRequestAsync(profileConfigurationUpdateAction)
                .ConfigureAwait(false);
        }
        else if (_applyConfigurationTask.IsFaulted || _applyConfigurationTask.IsCanceled)
        {
            // Task.Exception is an AggregateException, so its inner exception is unwrapped. For a
            // cancelled task Exception is null, ex stays null, "Unknown reason" is logged and the
            // contact-admin text is shown.
            var ex = _applyConfigurationTask.Exception?.InnerException ?? _applyConfigurationTask.Exception;
            var errorMessage = ex is ErrorMessageException ? $"{DisplayMessages.InvalidConfigurationUpdate}: {ex.Message}" : DisplayMessages.InvalidConfigurationUpdateContactAdmin;
            Log.Error($"Failed to apply profile configuration: {ex?.Message ?? "Unknown reason"}");
            profileConfigurationUpdateAction.ErrorMessage = new ErrorMessage(errorMessage);
            // Only the task is reset, not the stored update, so the next submission retries the
            // same update.
            _applyConfigurationTask = null;

            await Logic.RequestNewInputAsync(profileConfigurationUpdateAction)
                .ConfigureAwait(false);
        }
        else
        {
            // Still running: the action is queued again so ProcessAsync checks the task on a later
            // pass.
            Logic.EnqueueAction(profileConfigurationUpdateAction);
        }
    }
}
