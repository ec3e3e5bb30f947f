using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.UserAction
{
    public partial class OtpRemedyHandler : UserActionLifeCycleHandler
    {
        public OtpRemedyHandler(UserActionLifeCycleLogic logic) : base(logic) { }

        protected override async Task InitiateActionAsync(IUserAction action)
        {
            // When no OTP seed can be set up for the provider, the action is removed.
            if (!await InitializeOtpSeedAsync(action as OtpAction))
            {
                await RemoveCancelledActionAsync(action).ConfigureAwait(false);
            }
        }

        public override async Task ConsumeAsync(IConsumable action, ConsumableProperties props)
        {
            if (action is RemedyOtp remedyOtp)
            {
                var otpAction = new OtpAction(remedyOtp.ActionIdentifier, remedyOtp.Message, remedyOtp.RemedyProperties, groupId: remedyOtp.GroupId);
                await RequestActionAsync(otpAction, props).ConfigureAwait(false);
            }
        }

        protected async Task<bool> InitializeOtpSeedAsync(OtpAction action)
        {
            if (InitializeOtpSeed(action.RemedyProperties.ProviderId, out var otpSeed))
            {
                // The shown message is always rebuilt from OriginalMessage, so re-initialising
                // never replaces an already substituted placeholder.
                action.Message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(action.OriginalMessage, otpSeed);
                action.Initializing = false;
                await otpSeed.InitializeActionAsync(action, this).ConfigureAwait(false);

                // FIDO2 is marked unsupported only when no FIDO2 handler exists and the action
                // belongs to no group.
                if (action.IsFido2 && Logic.Fido2Handler.IsNull() && action.GroupIds.Count == 0)
                {
                    // in case of fido2-only enrollemnt, set the FIDO2 as disabled
                    action.NotSupported = true;
                }

                await Logic.RequestNewInputAsync(action, false).ConfigureAwait(false);

                return true;
            }
            return false;
        }

        protected virtual bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
            => Logic.InitializeOtpSeed(providerId, out otpSeed);

        /// <summary>
        /// Passes the action's own Processing flag, unlike the other calls that always pass false.
        /// </summary>
        internal Task RequestNewInputAsync(OtpAction action) =>
            Logic.RequestNewInputAsync(action, action.Processing);

        private async Task HandleOtpResultAsync(OtpAction action)
        {
            var otpInformation = new OtpRequestInformation(
                action.RemedyProperties, action.Otp, action.RadiusState,
                action.Timeout, false, false, false
            );

            try
            {
                // Typed codes cannot be cancelled mid-check, so the cancel check always returns
                // false.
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
            // Each handler takes only its own kind: MfaRenewalHandler processes prioritized
            // actions, every other handler only non-prioritized ones.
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
    }
}
