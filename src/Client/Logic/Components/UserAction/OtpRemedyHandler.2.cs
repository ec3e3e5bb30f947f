using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    public partial class OtpRemedyHandler
    {
        /// <summary>
        /// Re-entered from the retry handler, so ResetEvents must run first or handlers would stack
        /// up.
        /// </summary>
        internal void StartOtpTask(OtpAction action)
        {
            action.ResetEvents();

            action.OnActivateAsync += () =>
            {
                // A push that is neither cancelled nor answered is still pending; starting another
                // would send a second push.
                if (action.PushTask != null && !action.PushTask.Canceled && !action.PushTask.HasResult)
                {
                    // ignore ActivateAsync from relogin since we are still waiting for a reply
                    return Task.CompletedTask;
                }
                var pushTask = new PushOtpTask();
                pushTask.Task = Task.Run(async () =>
                {
                    try
                    {
                        await ValidateOtpAsync(
                            new(
                                action.RemedyProperties, "push", null, action.Timeout,
                                isPush: true, sendPassword: action.SendPassword
                            ),
                            action, () => { return pushTask.Canceled; }
                        );
                    }
                    finally
                    {
                        // A cancelled push is dropped silently; otherwise the action is queued
                        // again so ProcessAsync can pick up the result.
                        if (!pushTask.Canceled)
                        {
                            pushTask.HasResult = true;
                            Logic.EnqueueAction(action);
                        }
                    }
                });
                // Assigned after Task.Run starts, so the push task may already be running before
                // PushTask is set.
                action.PushTask = pushTask;
                return Task.CompletedTask;
            };

            action.OnDeactivateAsync += () =>
            {
                // Non-dismissable actions keep their pending push across deactivation.
                if (!action.Dismissable) { return Task.CompletedTask; }
                if (action.PushTask is not null)
                { action.PushTask.Canceled = true; }
                action.PushTask = null;
                ResetConnection();
                return Task.CompletedTask;
            };

            action.OnUserInputAsync += async () =>
            {
                // A retry is only accepted once the previous push has finished or been cancelled.
                if (action.PushTask != null)
                {
                    Log.Info("Received retry while push is still running?");
                    return;
                }

                StartOtpTask(action);
                action.Processing = true;

                await RequestNewInputAsync(action).ConfigureAwait(false);
            };

            action.OnCancelAsync += async () =>
            {
                // With no push pending the whole request is removed; with one pending only the
                // push is cancelled and the prompt stays.
                if (action.PushTask is null)
                {
                    await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
                }

                if (action.PushTask is not null)
                { action.PushTask.Canceled = true; }

                action.Processing = false;
                await RequestNewInputAsync(action).ConfigureAwait(false);
                // Cleared after the prompt refresh, so that refresh still sees the old push task.
                action.PushTask = null;
            };
        }

        private async Task HandlePushResultAsync(OtpAction action)
        {
            // Only a push that finished without cancellation has a result to report.
            if (action.PushTask == null || action.PushTask.Canceled || !action.PushTask.HasResult)
            {
                return;
            }

            try
            {
                // Awaiting rethrows any validation error from the push task so it is shown in the
                // prompt below.
                await action.PushTask.Task.ConfigureAwait(false);
                await ShowSuccessfulFeedbackAsync(action).ConfigureAwait(false);
            }
            catch (Exceptions.ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                action.ExtraErrorMessage = e.ExtraErrorMessage;
                action.Processing = false;
                await RequestNewInputAsync(action).ConfigureAwait(false);
            }
            finally
            {
                // Cleared in every case so the next activation or retry can start a new push.
                action.PushTask = null;
            }
        }
    }
}
