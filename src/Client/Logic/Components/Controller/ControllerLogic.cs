/*
 * Runs the client's periodic work against one controller: a caller passes the current time to
 * ProcessAsync, which is gated by a retry timer and delegates the actual work to
 * InternalProcessAsync. A private TokenUpdateStatus value is shared by the Should* predicates and
 * moves between steps: claims token update or renewal, MFA wait, entitlement update. Callbacks
 * handed to user-action consumables advance that status when the user finishes or abandons a step.
 * Most failures of a cycle are logged and retried later. An invalid CA flips which CA certificate
 * is tried, and a not-acceptable HTTP reply escapes as ApiVersionIncompatibleException.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Types;
using Shared.Debug;
using Shared.Extentions;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    public partial class ControllerLogic
    {
        public event LogoutDelegate? OnLogout;
        public event RefreshSelectedProfileDelegate? OnRefreshSelectedProfile;
        public event Func<Task<bool>>? OnCollectiveFailoverTriggeredAsync;

        private readonly ControllerUrl _controllerUrl;

        private readonly IdentityProvider? _identityProvider;
        private ProviderHandler? _providerHandler;

        private TokenUpdateStatus _tokenUpdateStatus;

        // User action
        private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;

        // tokens
        private readonly ITokenProvider _tokenProvider;
        /// <summary>
        /// Starts true and is set back to true after every new claims token, so a next-CA check
        /// becomes due again.
        /// </summary>
        private bool _checkNextCaCertificate = true;

        // Certificate
        private readonly ICertificateProvider _certificateProvider;

        // Retry timer
        private readonly RetryTimer _controllerRetryTimer;

        // Update claims token frequency
        private readonly RetryTimer _updateDeviceClaimsRetryTimer;

        private readonly ControllerApi _controllerApi;

        private readonly ISiteStatusProvider _siteStatusProvider;

        public ControllerLogic(
            ControllerUrl controllerUrl,
            IdentityProvider identityProvider,
            ControllerApi controllerApi,
            UserActionLifeCycleLogic userActionLifeCycleLogic,
            ITokenProvider tokenProvider,
            ICertificateProvider certificateProvider,
            ISiteStatusProvider siteStatusProvider,
            int updateDeviceClaimsFrequencySeconds)
        {
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _siteStatusProvider = siteStatusProvider;

            _userActionLifeCycleLogic = userActionLifeCycleLogic;

            // Token provider
            _tokenProvider = tokenProvider;
            // Both validities start as Valid, so the entitlement and VPN certificate predicates
            // are not blocked before any token exchange has happened.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;

            _controllerRetryTimer = new RetryTimerIncreasing(
                1,
                60,
                RetryTimer.Behavior.Inactive);

            _updateDeviceClaimsRetryTimer = new RetryTimer(
                updateDeviceClaimsFrequencySeconds,
                RetryTimer.Behavior.Normal);

            _certificateProvider = certificateProvider;
        }

        public async Task DisposeAsync()
        {
            try
            {
                Log.Info("Logging out from controller.");

                // Task.Run plus WaitAsync caps the wait at 3 seconds. On timeout only the wait
                // ends, and the logout task itself is not cancelled.
                var logoutTask = Task.Run(() => _controllerApi.Logout());

                await logoutTask.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                Log.Debug("Logout successful.");
            }
            catch (TimeoutException)
            {
                Log.Info("Logout timed out after 3 seconds.");
            }
            catch (Exception e)
            {
                Log.Info($"Logout failed. Reason: {e.Message}");
            }

            Log.Debug("Cleaning up controller API.");
            // Runs whatever the logout outcome was, because every exception above is caught.
            _controllerApi.CleanUp();
        }

        public void ResetRetryTimer()
        {
            Log.Info("Network should be back up. Let's reset the controller retry timer.");
            _controllerRetryTimer.Reset();
        }

        public async Task ProcessAsync(Time currentTime)
        {
            // Each call returns at once until the controller retry timer reports a timeout, so
            // callers may invoke this method on every tick.
            if (!_controllerRetryTimer.HasTimedOut(currentTime))
                return;
            try
            {
                // Restarting before the work means that a failure caught below leaves the timer
                // running. The next attempt then waits for another timeout, and only a successful
                // cycle reaches the Reset that follows.
                _controllerRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

                await InternalProcessAsync(currentTime);

                _controllerRetryTimer.Reset();
            }
            catch (CertificateInvalidException e) when (e.InvalidCa)
            {
                // Successive invalid-CA failures alternate the setting. From NoUpdate (or any
                // other value) it goes to NextCaCert, and a failure while on NextCaCert returns it
                // to NoUpdate.
                if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
                {
                    Log.Error(
                        $"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will " +
                        $"try with the old CA. Reason: {e.Message}");

                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                }
                else
                {
                    Log.Error(
                        $"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA " +
                        $"certificate. Reason: {e.Message}");

                    _certificateProvider.CertificationForceUpdate =
                        CertificationForceUpdate.NextCaCert;
                }
            }
            catch (HttpNotAcceptableException e)
            {
                // This is the only catch here that rethrows, so an incompatible API version stops
                // the caller instead of being retried.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (IOErrorMessageException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
            }
            catch (HttpInternalServerError e)
            {
                Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. " +
                          $"Message: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
            }
        }

        private void InitializeProviderHandler()
        {
            // Created lazily and only once, and later calls reuse the existing handler.
            if (_providerHandler == null)
                _providerHandler =
                    _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider, false);
        }

        private void UpdateOrRenewClaimsToken()
        {
            // Picks interactive renewal when the identity provider needs a UI action. Otherwise
            // the claims token can be updated directly.
            _tokenUpdateStatus = _identityProvider.RequireUiAction
                ? TokenUpdateStatus.StartTokenRenewal
                : TokenUpdateStatus.UpdateClaimsToken;
        }


        private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract onBoardingRestErrorContract)
        {
            Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");
            // WaitingForMfa also blocks VPN certificate updates through
            // TokenRenewalOngoingOrWaitingForMfa until one of the callbacks below changes the
            // status.
            _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;
            await _userActionLifeCycleLogic.TokenRenewalResultAsync(null).ConfigureAwait(false);
            // The callbacks are wired as follows. A successful MFA goes to
            // HandleNewClaimsTokenAsync. Expiry returns to UpdateClaimsToken. The third callback
            // raises OnLogout with false and an internal-error message. The last one awaits the
            // collective failover event.
            await _userActionLifeCycleLogic
                .ConsumeAsync(new RenewalMfaConsumable(onBoardingRestErrorContract.OtpMessage, HandleNewClaimsTokenAsync,
                    () => HandleAuthenticationForMfaExpired(), () => OnLogout?.Invoke(false,
                        new ErrorMessage(DisplayMessages.InternalError,
                            0)), async () => await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false)));
        }

        private void HandleAuthenticationForMfaExpired()
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
        }

        private async Task HandleNewClaimsTokenAsync(PostAuthenticationResponse authResponse)
        {
            // A response without a password warning clears any pending password-expiration
            // requests. One with a warning queues a warning carrying its message and expiry.
            if (authResponse.PasswordWarning == null)
                await _userActionLifeCycleLogic
                    .RemoveRequestsAsync(typeof(PasswordExpirationAction))
                    .ConfigureAwait(false);
            else
                await _userActionLifeCycleLogic
                    .ConsumeAsync(
                        new PasswordWarningConsumable(
                            authResponse.PasswordWarning.Message,
                            authResponse.PasswordWarning.Expires))
                    .ConfigureAwait(false);

            // The next step after a fresh claims token is the entitlement update.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            _checkNextCaCertificate = true;
        }

        private bool ShouldInitialize()
        {
            // Initialization needs all three conditions: an API that is not yet initialized, a
            // controller URL, and a CA certificate to validate the controller with.
            return !_controllerApi.IsInitialized &&
                   _controllerUrl != null &&
                   _certificateProvider.CaCertificate != null;
        }

        private bool ShouldRefreshClaimsToken()
        {
            if (!_controllerApi.IsInitialized ||
                _identityProvider == null)
                return false;

            return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
        }

        private bool ShouldUpdateClaimsToken()
        {
            if (!_controllerApi.IsInitialized ||
                _identityProvider == null)
                return false;

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
        }

        private bool ShouldUpdateEntitlementToken()
        {
            // Entitlements are fetched only with a claims token that is currently Valid. A status
            // of UpdateEntitlement alone is not enough.
            if (!_controllerApi.IsInitialized
                || _tokenProvider.ClaimsTokenValidity != TokenValidity.Valid)
                return false;

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
        }

        private bool TokenRenewalOngoingOrWaitingForMfa()
        {
            switch (_tokenUpdateStatus)
            {
                case TokenUpdateStatus.TokenRenewalOngoing:
                case TokenUpdateStatus.WaitingForMfa:
                    return true;
            }

            return false;
        }

        private bool ShouldUpdateVpnCertificate()
        {
            if (!_controllerApi.IsInitialized)
                return false;

            // An existing certificate blocks an update unless a VPN certificate update is forced.
            // For example, with a certificate present and force update at NoUpdate this returns
            // false. With no certificate, an unexpired claims token and no renewal or MFA in
            // progress it returns true.
            if (_certificateProvider.VpnCertificate != null
                && _certificateProvider.CertificationForceUpdate !=
                CertificationForceUpdate.VpnCert)
                return false;

            if (_tokenProvider.ClaimsToken == null
                || _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired)
                return false;

            if (TokenRenewalOngoingOrWaitingForMfa())
                return false;

            return true;
        }

        private bool ShouldCheckNextCaCertificate()
        {
            if (!_controllerApi.IsInitialized)
                return false;

            if (_tokenProvider.ClaimsToken == null)
                return false;

            return _checkNextCaCertificate;
        }

        private bool ShouldUpdateDeviceClaims(Time time)
        {
            // A suspended site or an expired claims token blocks the update even when the
            // frequency timer has timed out.
            return !_siteStatusProvider.Suspended &&
                   _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
                   _updateDeviceClaimsRetryTimer.HasTimedOut(time);
        }

        public void ResetDeviceClaimUpdateTimer()
        {
            _updateDeviceClaimsRetryTimer.Reset();
        }

        private async Task InitiateTokenRenewalAsync()
        {
            _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
            // The consumable's callback moves the status to UpdateClaimsToken once the renewal
            // action completes. Until then, TokenRenewalOngoing keeps VPN certificate updates on
            // hold.
            await _userActionLifeCycleLogic
                .ConsumeAsync(new TokenRenewalConsumable(() =>
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken));
        }

        /// <summary>
        /// These states are shared by the Should* predicates. The default value is NoUpdate, so no
        /// token step is due until a handler sets another state.
        /// </summary>
        private enum TokenUpdateStatus
        {
            NoUpdate,
            UpdateEntitlement,
            UpdateClaimsToken,
            StartTokenRenewal,
            TokenRenewalOngoing,
            RefreshClaimsToken,
            WaitingForMfa
        }
    }
}
