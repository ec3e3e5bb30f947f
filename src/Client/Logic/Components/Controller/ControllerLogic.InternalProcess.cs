using System;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    public partial class ControllerLogic
    {
        /// <summary>
        /// The token and certificate work of one tick: controller initialisation, a pending switch to
        /// the next CA, claims token refresh, update or renewal, entitlement and VPN certificate
        /// updates, the next CA check and scheduled device claim updates. An expiring claims token
        /// is refreshed, an expired one updated (or renewed by the user where the provider needs a
        /// UI step); entitlements that are not valid are fetched again.
        /// </summary>
        private async Task InternalProcessAsync(Time currentTime)
        {
            if (ShouldInitialize())
            {
                _controllerApi.Initialize(_controllerUrl, _certificateProvider.CaCertificate);
            }

            // A pending switch to the next CA (the controller's certificate was not accepted) is
            // taken up before the controller is spoken to.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
            {
                _controllerApi.MigrateNextCaCertificate();
            }

            InitializeProviderHandler();

            if (!TokenRenewalOngoingOrWaitingForMfa())
            {
                if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired)
                {
                    if (_tokenUpdateStatus is not (TokenUpdateStatus.UpdateClaimsToken or TokenUpdateStatus.StartTokenRenewal))
                        UpdateOrRenewClaimsToken();
                }
                else if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expiring)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                }
                else if (_tokenProvider.EntitlementTokensValidity != TokenValidity.Valid &&
                         _tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
                }
            }

            if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
            {
                await InitiateTokenRenewalAsync().ConfigureAwait(false);
                return;
            }

            if (ShouldRefreshClaimsToken())
            {
                await RefreshClaimsTokenAsync().ConfigureAwait(false);
            }

            if (ShouldUpdateClaimsToken())
            {
                await UpdateClaimsTokenAsync().ConfigureAwait(false);
            }

            if (ShouldUpdateEntitlementToken())
            {
                var authorizationData = await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);
                _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                if (authorizationData.Tokens.Count == 0)
                {
                    Log.Warn("The controller granted no entitlement token.");
                    OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.NoEntitlementToken));
                    return;
                }

                _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
                // A fallback session reconnects to its preferred profile on token renewal.
                if (OnRefreshSelectedProfile?.Invoke() == true)
                    return;
            }

            if (ShouldUpdateVpnCertificate())
            {
                _controllerApi.UpdateVpnCertificate();
            }

            if (ShouldCheckNextCaCertificate())
            {
                _certificateProvider.RetrieveNextCaCertificate(_controllerUrl, _controllerApi);
                _checkNextCaCertificate = false;
            }

            if (ShouldUpdateDeviceClaims(currentTime))
            {
                await _controllerApi.StartScheduledDeviceClaimUpdateAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A refresh the controller refuses falls back to a claims token update.
        /// </summary>
        private async Task RefreshClaimsTokenAsync()
        {
            try
            {
                _tokenProvider.ClaimsToken = _controllerApi.RefreshClaimsToken();
            }
            catch (HttpUnauthorizedException e)
            {
                Log.Info($"Claims token refresh refused: {e.Message}");
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                UpdateOrRenewClaimsToken();
                return;
            }

            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            _checkNextCaCertificate = true;
            await Task.CompletedTask;
        }

        /// <summary>
        /// A 412 asks for the second factor; a refusal goes back to the user where the provider has
        /// a UI step, else it is retried after the back-off.
        /// </summary>
        private async Task UpdateClaimsTokenAsync()
        {
            PostAuthenticationResponse response;
            try
            {
                response = await _controllerApi.UpdateClaimsTokenAsync(_identityProvider).ConfigureAwait(false);
            }
            catch (HttpPreconditionFailedException e)
            {
                await HandleLoginMfaAsync(Serializer.ToObject<OnBoardingRestErrorContract>(e.Body)).ConfigureAwait(false);
                return;
            }
            catch (Exception e) when (e is HttpUnauthorizedException or ErrorMessageException)
            {
                Log.Warn($"Claims token update refused: {e.Message}");
                if (_identityProvider.RequireUiAction)
                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                await _userActionLifeCycleLogic.TokenRenewalResultAsync(new ErrorMessage(e.Message)).ConfigureAwait(false);
                // Rejected so that ProcessAsync logs it and backs off before the next attempt.
                throw new IOErrorMessageException(e.Message);
            }

            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            await HandleNewClaimsTokenAsync(response).ConfigureAwait(false);
            await _userActionLifeCycleLogic.TokenRenewalResultAsync(null).ConfigureAwait(false);
        }
    }
}
