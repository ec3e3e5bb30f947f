/*
 * Runs a certificate login as repeated rounds of user input. The code loads the authentication
 * certificates and preselects one. On each submission it picks a certificate, collects a PIN when
 * needed, signs data and calls the base login. DefaultActionDataAsync fills the action before it
 * is first shown, and HandleInputAsync handles each submission. Any problem in a round is put on
 * the action as an error or flag, and RequestNewInputAsync shows the form again. Between rounds,
 * state lives in the cached certificate list and priorities, and in the SecureCertificate and
 * SignedData held by the two certificate providers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectCertificateLoginHandler : ConnectLoginHandler<CertificateLoginAction>
    {
        private readonly CertificateProvider _provider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly CertificateProvider _certificateProvider;
        /// <summary>
        /// Set from the certificate provider in the constructor. If that is null, it is fetched in
        /// DefaultActionDataAsync, and every refresh fetches it again.
        /// </summary>
        private List<CertificatePrioritiesContract> _certificatePriorities;
        /// <summary>
        /// Starts empty, so a service-mode name lookup before any fetch finds nothing instead of
        /// failing on a null list.
        /// </summary>
        private List<SecureCertificate> _certificates = new List<SecureCertificate>();

        public ConnectCertificateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi loginApi, CertificateProvider provider, ISettingsManager settingsManager,
            ISecureStorage secureStorage, LoginData loginData, CertificateProvider certificateProvider)
            : base(actionCenter, appSettings, loginApi, loginData, new CertificateAuthenticationDisplayMessages())
        {
            _provider = provider;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _certificateProvider = certificateProvider;
            _certificatePriorities = _certificateProvider.CertificatePriorities;
        }

        /// <summary>
        /// Service mode allows auto-login even when the caller's flag is false. Otherwise both the
        /// flag and the AutoSaml setting must be true.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            if (_settingsManager.IsService)
            {
                return true;
            }

            return allowAutoLogin && AppSettings.AutoSaml;
        }

        protected override Task HandleCancelAsync(CertificateLoginAction action)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// If fetching fails, only the error is set, and the certificate list and selection on the
        /// action stay as they were.
        /// </summary>
        protected override async Task DefaultActionDataAsync(CertificateLoginAction action)
        {
            if (_certificatePriorities == null)
            {
                _certificatePriorities = await GetCertificatePrioritiesAsync().ConfigureAwait(false);
            }

            _certificates = GetCertificates(out var error);

            if (error != null)
            {
                action.ErrorMessage = error;
                return;
            }

            action.Certificates = _certificates;

            // The certificate already held by _provider is kept only if a certificate with the
            // same Id is still in the fresh list. If not, this yields null.
            var selectedCertificate =
                _certificates.Find(cert => cert.Id == _provider.SecureCertificate?.Id);

            action.SelectedCertificate = selectedCertificate;
            // This runs before the PIN fetch below, so a certificate that no longer matches gives
            // a null Pin rather than a stale one.
            _certificateProvider.SecureCertificate = selectedCertificate;

            if (_settingsManager.PinCaching)
            {
                action.UsePinCaching = true;
                action.Pin = _certificateProvider.SecureCertificate?.FetchCertificatePin();
            }

            // The fallback default is placed only on the action, so _certificateProvider still
            // holds null until the user submits.
            if (selectedCertificate == null)
            {
                action.SelectedCertificate = FindDefaultCertificate(_certificates);
            }
        }

        /// <summary>
        /// Tries the server priority list first, then the first smart card reader certificate, then
        /// the first item. An empty list gives null.
        /// </summary>
        private SecureCertificate FindDefaultCertificate(List<SecureCertificate> secureCertificates)
        {
            return secureCertificates.GetFirstPrioritizedCertificate(_certificatePriorities)
                   ?? secureCertificates.Find(cert => cert.Purpose == SecureCertificatePurpose.SmartCardReader)
                   ?? secureCertificates.FirstOrDefault();
        }

        protected override async Task HandleInputAsync(CertificateLoginAction action)
        {
            // A refresh reloads priorities and certificates and then shows the form again without
            // trying to log in. Any fetch error is dropped here.
            if (action.Refresh)
            {
                action.Refresh = false;
                _certificatePriorities = await GetCertificatePrioritiesAsync().ConfigureAwait(false);
                _certificates = GetCertificates(out var errorMessage);

                // Example: if the selected Id is no longer present after a refresh, the selection
                // falls back to the default from FindDefaultCertificate.
                if (!_certificates.Exists(cert => action.SelectedCertificate?.Id == cert.Id))
                {
                    action.SelectedCertificate = FindDefaultCertificate(_certificates);
                }

                action.Certificates = _certificates;

                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }

            // In service mode the user's selection is ignored. The certificate is matched by its
            // configured name, without regard to case, under the current culture. With an empty
            // name, _provider keeps whatever certificate it held before.
            if (_settingsManager.IsService)
            {
                var preferredCertificate = _settingsManager.PreferredAuthenticationCertificateName;
                if (!string.IsNullOrEmpty(preferredCertificate))
                {
                    var certificates = _certificates
                        .Where(cert =>
                            string.Equals(cert.Name, preferredCertificate, StringComparison.CurrentCultureIgnoreCase))
                        .ToList();

                    // Example: if two certificates share the preferred name, the priority list
                    // decides between them, and with no priority match the first one is used.
                    _provider.SecureCertificate = certificates.GetFirstPrioritizedCertificate(_certificatePriorities)
                                                  ?? certificates.FirstOrDefault();
                }
            }
            else
            {
                _provider.SecureCertificate = action.SelectedCertificate;
            }

            if (_provider.SecureCertificate == null)
            {
                Log.Info("No authentication certificate found.");
                action.Pin = null;
                action.ErrorMessage = new ErrorMessage("No authentication certificate found.", 0);
                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }

            // CleanPin drops the cached PIN of the certificate before this attempt.
            if (action.CleanPin)
            {
                _certificateProvider.SecureCertificate?.RemoveCertificatePin();
            }

            action.UsePinCaching = _settingsManager.PinCaching;
            // Without PIN caching, a request to show the PIN dialog is cancelled.
            if (!action.UsePinCaching && action.ShowPinUi)
            {
                action.ShowPinUi = false;
            }

            SmartCardProperties smartcardProperties;
            try
            {
                smartcardProperties = _certificateProvider.GetSmartCardProperties();
            }
            catch (CryptographicException ex)
            {
                Log.Error("Error while getting smartcard properties. " + ex.Message);
                Log.Debug(ex.ToString());
                action.Pin = null;
                action.ErrorMessage = new ErrorMessage(ex.Message, 0);

                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }

            // This dialog collects a PIN only when caching is on or the card has no hardware PIN
            // entry. Otherwise signing goes ahead with action.Pin as it stands.
            if (action.UsePinCaching || smartcardProperties.HardwarePin == false)
            {
                var pinRequired = smartcardProperties.PinRequired;

                // Cancelling the PIN dialog resets the PIN state and returns the form without
                // signing.
                if (action.CancelPinUi)
                {
                    action.Pin = null;
                    action.ShowPinUi = false;
                    action.CancelPinUi = false;

                    await RequestNewInputAsync(action).ConfigureAwait(false);
                    return;
                }

                // On the first pass a required PIN is missing, so the dialog is shown and the
                // method returns. The next submission arrives with Pin set.
                if (pinRequired && action.Pin == null && !action.CancelPinUi && !action.ShowPinUi)
                {
                    action.ShowPinUi = true;

                    await RequestNewInputAsync(action).ConfigureAwait(false);
                    return;
                }
            }

            // Cleared first, so a signature from an earlier attempt cannot pass the null check
            // below as if it were new.
            _certificateProvider.SignedData = null;
            try
            {
                _certificateProvider.CreateSignedData(action.Pin);
            }
            catch (CryptographicException ex)
            {
                Log.Warn("Failed to sign data using certificate: " + ex.Message);
                Log.Debug(ex.ToString());
                CleanSettings();
                action.ErrorMessage = new ErrorMessage(ex.Message, 0);
                action.Pin = null;

                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }

            // Signing gave no exception and no signature, so the PIN is cleared and input is
            // requested again.
            if (_certificateProvider.SignedData == null)
            {
                action.Pin = null;
                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }

            try
            {
                // On success the signature is cleared, the provider and any cached PIN are stored,
                // the PIN is disposed, and the login finishes in LoggingIn state.
                await LoginAsync().ConfigureAwait(false);

                _certificateProvider.SignedData = null;

                StoreSettings(action);

                await CleanUpAsync(action).ConfigureAwait(false);

                await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
                return;
            }
            catch (OnBoardingOtpException)
            {
                // The server asks for OTP onboarding. Settings are stored as on success, then a
                // seed is set up and the login finishes in OnBoardingOtp state.
                StoreSettings(action);
                AppSettings.Setup.UpdateIdentityProvider(_provider);

                try
                {
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();

                    await CleanUpAsync(action).ConfigureAwait(false);

                    await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
                    return;
                }
                catch (CollectiveFailoverPendingException)
                {
                    // A collective failover ends the round without asking for new input.
                    Log.Info("Certificate login aborted due to collective failover during onboarding OTP setup.");
                    return;
                }
                catch (ErrorMessageException errorMessageException)
                {
                    // A seed setup error falls through to the shared retry path at the end of the
                    // method.
                    action.ErrorMessage = errorMessageException.ErrorMessage;
                }
            }
            catch (CollectiveFailoverPendingException)
            {
                // A collective failover ends the round here too, so no new input is requested.
                Log.Info("Certificate login aborted due to collective failover during login.");
                return;
            }
            catch (IOErrorMessageException ex)
            {
                // During auto-login the error is shown with the auto-login flag set and then
                // rethrown, so the caller sees the failure and the shared retry path below is
                // skipped.
                if (AutoLoginOngoing)
                {
                    action.ErrorMessage = ex.ErrorMessage;
                    action.AutoLoginOngoing = true;
                    await RequestNewInputAsync(action, true).ConfigureAwait(false);
                    throw;
                }

                action.ErrorMessage = ex.ErrorMessage;
            }
            catch (ErrorMessageException ex)
            {
                action.ErrorMessage = ex.ErrorMessage;
            }

            // Every failure that reaches this point clears the signature and PIN, so the next
            // submission must sign again.
            _certificateProvider.SignedData = null;
            action.Pin = null;

            await RequestNewInputAsync(action).ConfigureAwait(false);
        }

        /// <summary>
        /// Any failure to download the provider details is logged and treated as an empty list.
        /// Sorting and the default choice then fall back to rules that do not use priorities.
        /// </summary>
        private async Task<List<CertificatePrioritiesContract>> GetCertificatePrioritiesAsync()
        {
            try
            {
                var details = await FetchProviderDetailsAsync().ConfigureAwait(false);

                // A null response, or details with no priorities, also gives an empty list, so
                // callers never receive null.
                return details?.CertificatePriorities ?? new List<CertificatePrioritiesContract>();
            }
            catch (Exception e)
            {
                Log.Warn("Failed to download additional certificate provider details: '" + e.Message + "'");
            }

            return new List<CertificatePrioritiesContract>();
        }

        /// <summary>
        /// On success the error is null and the list is sorted by the priorities.
        /// </summary>
        private List<SecureCertificate> GetCertificates(out ErrorMessage error)
        {
            error = null;
            var certificates = new List<SecureCertificate>();

            try
            {
                // A cryptographic failure, a missing native library or an unsupported platform
                // each give an empty list with a matching error.
                certificates = _secureStorage.FetchAuthenticationCertificates()
                    .SortCertificates(_certificatePriorities);
            }
            catch (CryptographicException ex)
            {
                Log.Error("Failed to get the list of certificates. " + ex.Message);
                Log.Debug(ex.ToString());
                error = new ErrorMessage(ex.Message, 0);
                return certificates;
            }
            catch (DllNotFoundException)
            {
                error = new ErrorMessage(DisplayMessages.CertificateLibraryError, 0);
                return certificates;
            }
            catch (NotImplementedException)
            {
                error = new ErrorMessage(DisplayMessages.CertificateNotSupported, 0);
                return certificates;
            }

            return certificates;
        }

        /// <summary>
        /// The PIN is saved only when caching is on and a PIN was entered. The certificate on
        /// _certificateProvider must not be null at this point.
        /// </summary>
        private void StoreSettings(CertificateLoginAction action)
        {
            AppSettings.Setup.UpdateIdentityProvider(_provider);

            if (action.UsePinCaching && action.Pin != null)
            {
                _certificateProvider.SecureCertificate.StoreCertificatePin(action.Pin);
            }
        }

        protected override Task CleanUpAsync(CertificateLoginAction action)
        {
            // The PIN object is disposable, so it is released once the round that used it has
            // finished.
            action.Pin?.Dispose();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Called after signing fails, so a cached PIN that may be wrong is not reused on the next
        /// attempt.
        /// </summary>
        private void CleanSettings()
        {
            _certificateProvider.SecureCertificate.RemoveCertificatePin();
        }

        /// <summary>
        /// Left empty, so error messages stay on the action until code sets them anew.
        /// </summary>
        protected override void RemoveErrorMessages(CertificateLoginAction action)
        {
        }
    }
}
