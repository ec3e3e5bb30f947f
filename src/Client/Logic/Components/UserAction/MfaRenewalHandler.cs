using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Prompts for an OTP on MFA renewal and keeps the last entered OTP, so a later renewal can
    /// replay it before asking the user again.
    /// </summary>
    public class MfaRenewalHandler : OtpRemedyHandler
    {
        private IOtpSeed _renewalOtpSeed;
        private Func<PostAuthenticationResponse, Task> _renewalDoneAsync;
        private System.Action _needNewCredentials;
        private System.Action _logoutOnInitializeFailed;
        // Supplied by RenewalMfaConsumable; triggers a collective failover when
        // validating the OTP against the controller fails.
        private Func<Task> _triggerCollectiveFailoverAsync;
        private string _cachedOtp;

        public MfaRenewalHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }
        
        public override async Task ConsumeAsync(IConsumable action, ConsumableProperties props)
        {
            if (action is RenewalMfaConsumable renewal)
            {
                // DoneAsync is stored before the cache attempt because TryValidateCachedOtpAsync
                // invokes it. The other callbacks are only needed on the prompt path.
                _renewalDoneAsync = renewal.DoneAsync;
                // Short-circuit: if a previously entered OTP is still cached (and the OTP
                // seed is not Push-shaped, which never caches), skip the prompt and submit
                // the cached OTP first. A failure falls through to the normal prompt path below.
                if (_cachedOtp is not null && _renewalOtpSeed is not null && _renewalOtpSeed is not PushOtp)
                {
                    Log.Info("Reusing cached OTP.");
                    if (await TryValidateCachedOtpAsync())
                    {
                        CleanUp();
                        return;
                    }
                }
                _needNewCredentials = renewal.NeedNewCredentials;
                _logoutOnInitializeFailed = renewal.LogoutOnInitializeFailed;
                _triggerCollectiveFailoverAsync = renewal.TriggerCollectiveFailoverAsync;
                // The action uses the fixed id "mfa-renewal". It is cancelable, fullscreen and
                // prioritized, so it takes precedence over other prompts.
                var userAction = new OtpAction("mfa-renewal",
                    renewal.Message,
                    new RemedyProperties(),
                    textNegative: null,
                    cancelable: true)
                {
                    ShowFullscreen = true,
                    Prioritized = true
                };
                await RequestActionAsync(userAction, props).ConfigureAwait(false);
            }
        }
        
        /// <summary>
        /// _logoutOnInitializeFailed is assigned in ConsumeAsync before the action is requested. A
        /// failed seed setup logs the user out instead of showing a prompt.
        /// </summary>
        protected override async Task InitiateActionAsync(IUserAction action)
        {
            if (!await InitializeOtpSeedAsync(action as OtpAction))
            {
                _logoutOnInitializeFailed.Invoke();
            }
        }
        
        /// <summary>
        /// providerId is not used: renewal always uses the on-boarding seed. The seed is kept for
        /// validation and for the cached replay.
        /// </summary>
        protected override bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
        {
            var result = Logic.InitializeOnBoardingOtpSeed(out otpSeed);
            _renewalOtpSeed = otpSeed;
            return result;
        }
        
        // Replay a previously entered OTP without prompting. We surface the
        // _renewalDoneAsync result on success exactly like a normally-validated OTP so
        // the caller can finish its onboarding handshake. Any exception is treated as
        // "cache is stale" - we log it so the journal still tells operators what
        // happened, and we let the caller fall through to the prompt path. The next
        // fresh validation will overwrite the cache.
        private async Task<bool> TryValidateCachedOtpAsync()
        {
            try
            {
                // The replay passes a cancel check that always returns false, so it cannot be
                // canceled.
                var response = await Logic.ValidateOnBoardingOtpAsync(_renewalOtpSeed, _cachedOtp, () => false);
                await _renewalDoneAsync.Invoke(response).ConfigureAwait(false);
                return true;
            }
            catch (Exception e)
            {
                Log.Info($"Cached OTP was not accepted. Prompting the user again. Reason: {e.Message}");
                return false;
            }
        }

        protected override async Task ValidateOtpAsync(OtpRequestInformation otpInfo, OtpAction otpAction, Func<bool> isCanceled)
        {
            try
            {
                // The OTP is cached before validation, so it is kept even if this attempt is
                // rejected or fails.
                _cachedOtp = otpInfo.Otp;
                var response = await Logic.ValidateOnBoardingOtpAsync(
                    _renewalOtpSeed, otpInfo.Otp, isCanceled);

                // verify if the action was identified as canceled after ValidateOnBoardingOtpAsync returns
                if (isCanceled())
                {
                    // On cancel the response is dropped and CleanUp is skipped, so the seed and
                    // cached OTP remain.
                    return;
                }

                await _renewalDoneAsync.Invoke(response).ConfigureAwait(false);
                CleanUp();
            }
            catch (OnBoardingLoginException)
            {
                // New credentials are requested only when the user has not canceled. A canceled
                // action is left to the cancel path.
                if (!isCanceled())
                {
                    _needNewCredentials.Invoke();
                    await RemoveCancelledActionAsync(otpAction).ConfigureAwait(false);
                }
            }
            catch (IOException e)
            {
                // Every connection, HTTP, argument and format failure triggers a collective
                // failover first. It then surfaces as an ErrorMessageException, with only the
                // IOException and argument texts shown to the user.
                Log.Error($"Connection to controller during on-boarding OTP authentication has failed. Reason: {e.Message}");
                await _triggerCollectiveFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException)
            {
                await _triggerCollectiveFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (ArgumentException e)
            {
                await _triggerCollectiveFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                await _triggerCollectiveFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// _logoutOnInitializeFailed and _triggerCollectiveFailoverAsync are not cleared here.
        /// </summary>
        private void CleanUp()
        {
            _renewalOtpSeed = null;
            _renewalDoneAsync = null;
            _needNewCredentials = null;
            // Drop the captured OTP text so it does not sit in managed memory longer than
            // the validation handshake itself needs it.
            _cachedOtp = null;
        }
    }
}
