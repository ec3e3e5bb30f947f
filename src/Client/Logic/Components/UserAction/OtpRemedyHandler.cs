/*
 * Drives one-time-password remedy actions through their life cycle: an incoming RemedyOtp is
 * wrapped into an OtpAction and requested, initiation loads the provider's OTP seed and fills in
 * the message, and ProcessAsync later checks the result. There are three input paths. Typed codes
 * are validated directly. Push approvals run as a background task whose completion re-enqueues the
 * action. FIDO2 assertions are driven by state-change events from the shared Fido2Handler. The
 * event handlers share state through the action (PushTask, Processing, error messages), and most
 * paths end in a RequestNewInputAsync call that refreshes the action's view.
 */
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Resources;
using Shared.FIDO2;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    public partial class OtpRemedyHandler : UserActionLifeCycleHandler
    {
        public OtpRemedyHandler(UserActionLifeCycleLogic logic) : base(logic) { }

        /// <summary>
        /// If no seed is found for the provider, the action is dropped through
        /// RemoveCancelledActionAsync instead of being shown.
        /// </summary>
        protected override async Task InitiateActionAsync(IUserAction action)
        {
            if (!await InitializeOtpSeedAsync(action as OtpAction))
            {
                await RemoveCancelledActionAsync(action).ConfigureAwait(false);
            }
        }

        public override async Task ConsumeAsync(IConsumable action, ConsumableProperties props)
        {
            if (action is RemedyOtp remedyOtp)
            {
                // Other consumable types are ignored. The remedy's identifier, message, properties
                // and group id are copied into a new OtpAction.
                var otpAction = new OtpAction(remedyOtp.ActionIdentifier, remedyOtp.Message, remedyOtp.RemedyProperties, groupId: remedyOtp.GroupId);
                await RequestActionAsync(otpAction, props).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns false, leaving the action untouched, when Logic has no seed for the provider. On
        /// success the message is rebuilt from OriginalMessage rather than Message, so a
        /// re-initialization after a RADIUS re-challenge substitutes the placeholder again instead
        /// of working on already substituted text.
        /// </summary>
        protected async Task<bool> InitializeOtpSeedAsync(OtpAction action)
        {
            if (InitializeOtpSeed(action.RemedyProperties.ProviderId, out var otpSeed))
            {
                action.Message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(action.OriginalMessage, otpSeed);
                action.Initializing = false;
                await otpSeed.InitializeActionAsync(action, this).ConfigureAwait(false);

                // The action is marked unsupported only when three things hold: it is FIDO2, no
                // Fido2Handler exists, and it has no group ids.
                if (action.IsFido2 && Logic.Fido2Handler.IsNull() && action.GroupIds.Count == 0)
                {
                    // in case of fido2-only enrollemnt, set the FIDO2 as disabled
                    action.NotSupported = true;
                }

                // Passing false shows the freshly initialized action as idle and waiting for
                // input.
                await Logic.RequestNewInputAsync(action, false).ConfigureAwait(false);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Overridable seed lookup; the default defers to Logic.
        /// </summary>
        protected virtual bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
            => Logic.InitializeOtpSeed(providerId, out otpSeed);

        /// <summary>
        /// Unlike the calls that pass false, this forwards the action's current Processing flag, so
        /// a running push keeps its busy state.
        /// </summary>
        internal Task RequestNewInputAsync(OtpAction action) =>
            Logic.RequestNewInputAsync(action, action.Processing);

        private async Task HandleOtpResultAsync(OtpAction action)
        {
            // Carries the typed code together with the RADIUS state from any earlier challenge.
            var otpInformation = new OtpRequestInformation(
                action.RemedyProperties, action.Otp, action.RadiusState,
                action.Timeout, false, false, false
            );

            try
            {
                // The cancel callback always returns false, so a typed-code check is never
                // cancelled. Exceptions other than the two caught below propagate to ProcessAsync.
                await ValidateOtpAsync(otpInformation, action, () => false);
                await ShowSuccessfulFeedbackAsync(action).ConfigureAwait(false);
            }
            catch (Exceptions.ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                action.ExtraErrorMessage = e.ExtraErrorMessage;
                await Logic.RequestNewInputAsync(action, false).ConfigureAwait(false);
            }
            catch (RadiusReinitializeException e)
            {
                // The seed and message are rebuilt. The error reads "re-enter" if that worked, or
                // "internal error" if no seed was found. InitializeOtpSeedAsync already refreshes
                // once, so the refresh below shows the action again with the error text set.
                action.ExtraErrorMessage = new ErrorMessage(e.ExtraMessage);
                if (await InitializeOtpSeedAsync(action))
                {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.RadiusReEnter);
                }
                else
                {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                }
                await Logic.RequestNewInputAsync(action, false).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Overridable validation hook. The default ignores otpAction and only forwards to Logic.
        /// </summary>
        protected async virtual Task ValidateOtpAsync(OtpRequestInformation otpInfo, OtpAction otpAction, Func<bool> isCanceled)
        {
            await Logic.ValidateOtpAsync(otpInfo, isCanceled);
        }

        private void ResetConnection()
        {
            Logic.ResetConnection();
        }

        public override async Task ProcessAsync(IUserAction action)
        {
            // Prioritized actions are processed only by MfaRenewalHandler, and the rest only by
            // other handlers. For example, a prioritized action seen here by a plain
            // OtpRemedyHandler gives true != false, so it returns.
            if (action.Prioritized != this is MfaRenewalHandler)
            {
                return;
            }
            if (action is OtpAction otpAction)
            {
                if (otpAction.IsPush)
                {
                    await HandlePushResultAsync(otpAction).ConfigureAwait(false);
                }
                else if (!otpAction.IsFido2)
                {
                    await HandleOtpResultAsync(otpAction);
                }
            }
        }

        /// <summary>
        /// Wires the push flow onto the action after ResetEvents. The retry handler calls this
        /// again to rewire the action.
        /// </summary>
        internal void StartOtpTask(OtpAction action)
        {
            action.ResetEvents();

            action.OnActivateAsync += () =>
            {
                if (action.PushTask != null && !action.PushTask.Canceled && !action.PushTask.HasResult)
                {
                    // ignore ActivateAsync from relogin since we are still waiting for a reply
                    return Task.CompletedTask;
                }
                // A push still awaiting a reply is kept. A cancelled push, or one that already has
                // a result, is replaced by a new one.
                var pushTask = new PushOtpTask();
                pushTask.Task = Task.Run(async () =>
                {
                    try
                    {
                        // The cancel callback reads pushTask.Canceled, which is how deactivate and
                        // cancel signal this running request.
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
                        // A cancelled push ends quietly. Otherwise the action is re-enqueued, and
                        // HandlePushResultAsync later awaits the finished task to learn its
                        // outcome.
                        if (!pushTask.Canceled)
                        {
                            pushTask.HasResult = true;
                            Logic.EnqueueAction(action);
                        }
                    }
                });
                action.PushTask = pushTask;
                return Task.CompletedTask;
            };

            action.OnDeactivateAsync += () =>
            {
                // Non-dismissable actions keep their push running across deactivation. Otherwise
                // the push is flagged cancelled and the connection is reset.
                if (!action.Dismissable) { return Task.CompletedTask; }
                if (action.PushTask is not null)
                { action.PushTask.Canceled = true; }
                action.PushTask = null;
                ResetConnection();
                return Task.CompletedTask;
            };

            action.OnUserInputAsync += async () =>
            {
                if (action.PushTask != null)
                {
                    Log.Info("Received retry while push is still running?");
                    return;
                }

                // Rewiring starts no push by itself. Processing marks the action busy, and
                // RequestNewInputAsync passes that flag on.
                StartOtpTask(action);
                action.Processing = true;

                await RequestNewInputAsync(action).ConfigureAwait(false);
            };

            action.OnCancelAsync += async () =>
            {
                // With no push in flight, cancel removes the whole request. With one, only the
                // push is stopped and the action stays, shown idle.
                if (action.PushTask is null)
                {
                    await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
                }

                if (action.PushTask is not null)
                { action.PushTask.Canceled = true; }

                action.Processing = false;
                await RequestNewInputAsync(action).ConfigureAwait(false);
                action.PushTask = null;
            };
        }

        private async Task HandlePushResultAsync(OtpAction action)
        {
            // Acts only on a push that finished without being cancelled. A stale enqueue after a
            // cancel returns without change.
            if (action.PushTask == null || action.PushTask.Canceled || !action.PushTask.HasResult)
            {
                return;
            }

            try
            {
                // The task has already completed; awaiting it rethrows any validation failure.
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
                // PushTask is cleared in every case, so the next activation starts a fresh push.
                action.PushTask = null;
            }
        }

        private Fido2Handler Fido2Handler => Logic.Fido2Handler;

        /// <summary>
        /// Here the work happens inside the shared Fido2Handler, and results come back through its
        /// state-change event.
        /// </summary>
        internal void StartFido2OtpTask(OtpAction action, FIDO2Otp fido2Request)
        {
            action.Processing = false;
            action.ResetEvents();

            // One local function serves both += and -=. Delegates built from the same local
            // function over the same closure compare equal, so unsubscribing removes the handler
            // added on activation.
            Task OnFido2StateChangeAsync() => HandleFido2StateChangeAsync(action);

            action.OnUserInputAsync += () =>
            {
                Log.Info("Got FIDO2 remedy user input.");
                action.Processing = false;
                // Input only hands the PIN to the handler; anything further comes from a later
                // state change.
                Fido2Handler.Pin = action.Fido2Pin;
                return Task.CompletedTask;
            };

            action.OnActivateAsync += async () =>
            {
                Log.Info("Activating FIDO2 remedy.");
                // The action subscribes before InitiateAsync, so state changes raised during
                // initiation reach it.
                Fido2Handler.OnStateChangeAsync += OnFido2StateChangeAsync;

                await Fido2Handler.InitiateAsync(fido2Request).ConfigureAwait(false);
            };

            action.OnDeactivateAsync += () =>
            {
                Log.Info("Deactivating FIDO2 remedy.");
                Fido2Handler.Cancel();
                Fido2Handler.OnStateChangeAsync -= OnFido2StateChangeAsync;
                return Task.CompletedTask;
            };

            action.OnCancelAsync += async () =>
            {
                Log.Info("Cancelling FIDO2 remedy.");
                // Differs from deactivation only in also removing the request.
                Fido2Handler.Cancel();
                Fido2Handler.OnStateChangeAsync -= OnFido2StateChangeAsync;
                await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
            };
        }

        private async Task HandleFido2StateChangeAsync(OtpAction action)
        {
            // The flag is reset on every change, so only a PinRequired status leaves it set.
            action.Fido2PinRequired = false;
            switch (Fido2Handler.Status)
            {
                case Fido2Status.PinRequired:
                    action.Fido2PinRequired = true;
                    action.ErrorMessage = null;
                    break;
                case Fido2Status.WaitingForAuthenticator:
                // Both statuses show Fido2Handler's error text and its not-supported flag.
                case Fido2Status.Error:
                    var (message, notSupported) = Fido2Handler.Error;
                    action.NotSupported = notSupported;
                    action.ErrorMessage = new(message);
                    break;
                case Fido2Status.Inactive:
                    break;
                case Fido2Status.Success:
                    await LoginWithOtpAsync(action);
                    break;
                default:
                    break;
            }

            // Every status change ends with a refresh, even after LoginWithOtpAsync, which may
            // already have refreshed on error.
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }

        /// <summary>
        /// Submits the FIDO2 result as the OTP, with Fido2Handler.IsCanceled as the cancel
        /// callback. Handler cleanup runs whatever the outcome, and exceptions other than
        /// ErrorMessageException still propagate after it.
        /// </summary>
        private async Task LoginWithOtpAsync(OtpAction action)
        {
            try
            {
                var otpInformation = new OtpRequestInformation(
                    action.RemedyProperties, Fido2Handler.Result, null, action.Timeout, false, true, action.SendPassword
                );
                await ValidateOtpAsync(otpInformation, action, Fido2Handler.IsCanceled);
                await ShowSuccessfulFeedbackAsync(action).ConfigureAwait(false);
            }
            catch (Exceptions.ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                action.ExtraErrorMessage = e.ExtraErrorMessage;
                await RequestNewInputAsync(action).ConfigureAwait(false);
            }
            finally
            {
                await Fido2Handler.CleanUpAsync().ConfigureAwait(false);
            }
        }
    }
}
