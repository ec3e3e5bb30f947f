using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.FIDO2;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    public partial class OtpRemedyHandler
    {
        private Fido2Handler Fido2Handler => Logic.Fido2Handler;

        /// <summary>
        /// Clears any handlers left from an earlier start so each lifecycle event runs these
        /// handlers only once; Processing starts false so the first prompt is not shown as busy.
        /// </summary>
        internal void StartFido2OtpTask(OtpAction action, FIDO2Otp fido2Request)
        {
            action.Processing = false;
            action.ResetEvents();

            // Kept as a local function so the same delegate instance can be both subscribed and
            // unsubscribed from Fido2Handler.OnStateChangeAsync.
            Task OnFido2StateChangeAsync() => HandleFido2StateChangeAsync(action);

            action.OnUserInputAsync += () =>
            {
                Log.Info("Got FIDO2 remedy user input.");
                action.Processing = false;
                // The PIN is only handed to the FIDO2 handler here; asking for it is driven by the
                // PinRequired state.
                Fido2Handler.Pin = action.Fido2Pin;
                return Task.CompletedTask;
            };

            action.OnActivateAsync += async () =>
            {
                Log.Info("Activating FIDO2 remedy.");
                Fido2Handler.OnStateChangeAsync += OnFido2StateChangeAsync;

                await Fido2Handler.InitiateAsync(fido2Request).ConfigureAwait(false);
            };

            action.OnDeactivateAsync += () =>
            {
                Log.Info("Deactivating FIDO2 remedy.");
                Fido2Handler.Cancel();
                // Unsubscribing after Cancel keeps later state changes of the shared FIDO2 handler
                // from reaching this action.
                Fido2Handler.OnStateChangeAsync -= OnFido2StateChangeAsync;
                return Task.CompletedTask;
            };

            action.OnCancelAsync += async () =>
            {
                Log.Info("Cancelling FIDO2 remedy.");
                Fido2Handler.Cancel();
                Fido2Handler.OnStateChangeAsync -= OnFido2StateChangeAsync;
                await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
            };
        }

        private async Task HandleFido2StateChangeAsync(OtpAction action)
        {
            // Reset on every change so the PIN field shows only while the status is PinRequired.
            action.Fido2PinRequired = false;
            switch (Fido2Handler.Status)
            {
                case Fido2Status.PinRequired:
                    action.Fido2PinRequired = true;
                    action.ErrorMessage = null;
                    break;
                case Fido2Status.WaitingForAuthenticator:
                // Waiting for the authenticator is reported through the same error text as a real
                // error.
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

            // Runs after every status, including after a successful login, so the prompt always
            // reflects the latest state.
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }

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
                action.ErrorMessage = new(e.Message);
                await RequestNewInputAsync(action).ConfigureAwait(false);
            }
            finally
            {
                // Runs whether validation succeeds, fails or throws something not caught here.
                await Fido2Handler.CleanUpAsync().ConfigureAwait(false);
            }
        }
    }
}
