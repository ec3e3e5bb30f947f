/*
 * Wraps a ControllerCoreApi with the client-side state and error handling around controller
 * requests for claims tokens, entitlements, OTP and password remedies, VPN certificates and CA
 * certificates. Shared state lives in the token provider, whose claims token most requests send
 * and several methods replace, and in the certificate provider, which holds the current CA
 * certificate. Initialize must run before requests; the OTP and password paths check IsInitialized
 * and fail fast otherwise. Several calls catch an invalid-CA certificate error, switch to the next
 * stored CA through MigrateNextCaCertificate, and retry the request once. Device claims lists
 * saved during authentication are reused by later scheduled updates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Implements the controller, remedy-action and certificate-fetcher interfaces in one object,
    /// so the same instance is handed to the certificate provider as its fetcher.
    /// </summary>
    public class ControllerApi : IControllerApi, IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly Setup.Setup _setup;
        private readonly IDeviceClaimsHandler _deviceClaimsHandler;

        /// <summary>
        /// Created in the constructor and owned by this class. It stays uninitialized until
        /// Initialize runs, and CleanUp releases it.
        /// </summary>
        private readonly ControllerCoreApi _coreApi;

        // On-demand claims and device script hashes are required for handling scheduled device claims
        private List<OnDemandClaimContract> _onDemandClaims;
        /// <summary>
        /// Both saved lists stay null until RunDeviceClaimsUpdateAsync runs, which happens during
        /// every successful post-authentication.
        /// </summary>
        private List<DeviceScriptChecksumContract> _deviceScriptChecksums;

        public bool IsInitialized => _coreApi.IsInitialized;

        public ControllerApi(ISecureStorage secureStorage,
            ISystemInformationProvider systemInformationProvider, ICertificateProvider certificateProvider,
            ITokenProvider tokenProvider, Setup.Setup setup, IDeviceClaimsHandler deviceClaimsHandler,
            OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
        {
            _secureStorage = secureStorage;
            _systemInformationProvider = systemInformationProvider;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _setup = setup;
            _deviceClaimsHandler = deviceClaimsHandler;
            // The override source IP provider and the connection timeout are passed only to the
            // core API; this class does not keep them.
            _coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
        }

        /// <summary>
        /// Raised only by UpdateEntitlementTokensAsync, when no entitlement tokens arrive but an
        /// admin-controlled, forced profile configuration does.
        /// </summary>
        public event Func<ProfileSettingsContract, Task> OnForceProfileSettingsAsync;

        /// <summary>
        /// Cleans up the core connection before the device claims handler.
        /// </summary>
        public void CleanUp()
        {
            _coreApi.CleanUp();
            _deviceClaimsHandler.CleanUp();
        }

        public void ResetConnection()
        {
            // Only resets the core connection; the saved device claims lists and the token
            // provider state are kept.
            _coreApi.ResetConnection();
        }

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            // The caller supplies the CA certificate here. Reinitialize and
            // MigrateNextCaCertificate instead take the URL and certificate from state that is
            // already stored.
            _coreApi.Initialize(controllerUrl, caCertificate);
        }

        public void Reinitialize(ControllerUrl controllerUrl, int apiVersion)
        {
            // Uses whatever CA certificate the certificate provider holds now, so after a CA
            // migration it picks up the migrated certificate.
            _coreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }

        public ProviderNameObject FetchIdentityProviderByName(string name)
        {
            return _coreApi.GetIdentityProviderByName(name);
        }

        public ProviderNameObject FetchIdentityProviderById(Guid id)
        {
            return _coreApi.GetIdentityProviderById(id);
        }

        /// <summary>
        /// This is the initial full execution of device claims update. It takes the on-demand and the script list,
        /// saves them locally to run continuous updates later, and starts the update.
        /// </summary>
        /// <param name="onDemandClaims">The list of on-demand claims id and name tuples. It will be saved and used
        /// for later device claim updates.</param>
        /// <param name="deviceScriptChecksums">The <see cref="DeviceScriptChecksumContract"/> list. It contains
        /// checksums for retrieved device management scripts from controller.
        /// It will be saved and used for later device claim updates.</param>
        /// <param name="downloadFunction">The script downloader function given the fetched script list.</param>
        public async Task RunDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            // Save the on-demand claims and device script checksums for later use.
            _onDemandClaims = onDemandClaims;
            _deviceScriptChecksums = deviceScriptChecksums;

            // The lists are saved before the await, so a scheduled update started while this one
            // is still running already sees the new lists.
            await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(onDemandClaims, deviceScriptChecksums,
                downloadFunction);
        }

        public async Task StartScheduledDeviceClaimUpdateAsync()
        {
            Log.Debug("Starting a scheduled device claim update");
            // Depends on an earlier RunDeviceClaimsUpdateAsync for the saved lists. The download
            // lambda reads the claims token each time it runs, so it sends the token current at
            // download time rather than the one from authentication.
            await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(_onDemandClaims, _deviceScriptChecksums,
                scriptsToDownload =>
                    _coreApi.DownloadScripts(_tokenProvider.ClaimsToken, scriptsToDownload));
        }

        /// <summary>
        /// Looks up a stored on-boarding cookie for this CA, provider and device, and sends it with
        /// the current claims token to get a new claims token. Post-authentication then stores any
        /// new cookie and runs the device claims update before the provider's token is discarded.
        /// </summary>
        public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");
            // The key may be null. In that case no cookie is fetched, and
            // HandlePostAuthenticationAsync derives a key from the returned username instead.
            var onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, provider, _systemInformationProvider.DeviceInfo);
            string onBoardingCookie = null;
            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
                onBoardingCookie = _secureStorage.FetchOnBoardingCookie(onBoardingKey);
                // An empty stored cookie is treated exactly like a missing one, so an empty string
                // is never sent to the controller.
                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    Log.Info("No on-boarding cookie found.");
                    onBoardingCookie = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            var authenticationData = _coreApi.GetClaimsToken(provider, _systemInformationProvider.DeviceInfo,
                _tokenProvider.ClaimsToken, onBoardingCookie);
            var postAuthenticationResponse = await HandlePostAuthenticationAsync(authenticationData, onBoardingKey);

            // Runs only after post-authentication finishes. If anything earlier throws, the
            // provider keeps its token.
            provider.DiscardToken(false);

            return postAuthenticationResponse;
        }

        public async Task<AuthorizationData> UpdateEntitlementTokensAsync()
        {
            Log.Info("Retrieving entitlement tokens.");
            // Sends both the user claims token and the device claims token produced by the device
            // claims handler.
            var authorizationData = _coreApi.Authorize(_tokenProvider.ClaimsToken,
                _deviceClaimsHandler.DeviceClaimsToken);
            // A response with at least one token is logged and stored. A response with none keeps
            // the previously stored AuthorizationData and can only trigger a forced profile.
            if (authorizationData.Tokens.Count > 0)
            {
                Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");
                // A SortedSet removes duplicates and orders names across sites. For example, sites
                // with policies {B, A} and {C, B} log as "A, B, C".
                var policies = new SortedSet<string>();
                foreach (var tokens in authorizationData.SiteEntitlements)
                {
                    Log.Info(tokens.ToEntitlementLogString());
                    policies.UnionWith(tokens.Entitlements.SelectMany((entitlement) => entitlement.PolicyNames)
                        .ToHashSet());
                }

                Log.Info($"Policies: {string.Join(", ", policies)}");

                var ringfenceRules = authorizationData.RingfenceRules;
                if (ringfenceRules != null && ringfenceRules.Count > 0)
                {
                    Log.Info($"{ringfenceRules.Count} Ringfence Rules are received.");
                }

                var proxyAutoConfigUrl = authorizationData.ProxyAutoConfigUrl;
                if (!string.IsNullOrEmpty(proxyAutoConfigUrl))
                {
                    var persistDecision = authorizationData.ProxyAutoConfigPersist ? "" : "not";
                    Log.Info($"Proxy Auto Config '{proxyAutoConfigUrl}' is received." +
                             $" It will {persistDecision} persist.");
                }

                var trustedNetworkCheckDnsSuffix = authorizationData.TrustedNetworkCheckDnsSuffix;
                if (!string.IsNullOrEmpty(trustedNetworkCheckDnsSuffix))
                {
                    Log.Info($"Trusted Network Check for DNS Suffix '{trustedNetworkCheckDnsSuffix}' is received.");
                }

                if (authorizationData.ClientSettings != null)
                {
                    Log.Info($"Client settings received: {authorizationData.ClientSettings}");
                }

                if (authorizationData.ProfileSettings != null)
                {
                    Log.Info($"Profile configuration received: {authorizationData.ProfileSettings}");
                }

                if (!string.IsNullOrEmpty(authorizationData.HelpUrl))
                {
                    Log.Info($"Custom help URL received: {authorizationData.HelpUrl}");
                }

                // Stored only in the token branch, after all the logging, so readers of
                // AuthorizationData never see a response that carries no tokens.
                _tokenProvider.AuthorizationData = authorizationData;
            }
            else if (authorizationData.ProfileSettings is { ControlledByAdmin: true, Force: true })
            {
                Log.Info("Received profile configuration with authorization failure, usually triggered by a Stop Policy: " +
                         $"{authorizationData.ProfileSettings}");
                // ConfigureAwait(false) means the rest of this method may continue off the
                // caller's synchronization context.
                await AsyncEvent.InvokeAsync(OnForceProfileSettingsAsync, authorizationData.ProfileSettings)
                    .ConfigureAwait(false);
            }

            // Applies in both branches: a returned claims token replaces the local one even when
            // no entitlement tokens came back.
            if (authorizationData.ClaimsToken != null)
            {
                // Update local copy of claims with updated groups, if any.
                _tokenProvider.ClaimsToken = authorizationData.ClaimsToken;
            }

            return authorizationData;
        }

        /// <summary>
        /// Returns false without contacting the controller when there is no claims token or its
        /// distinguished name is empty. In that case it also marks the claims token expired, so it
        /// will be renewed.
        /// </summary>
        public bool UpdateVpnCertificate()
        {
            Log.Info("Retrieving VPN certificate.");
            var claimsDistinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            if (string.IsNullOrEmpty(claimsDistinguishedName))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (!RetrieveVpnCertificate())
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Relies on UpdateVpnCertificate having checked that the claims token and its
        /// distinguished name exist; the null-forgiving operator only silences the compiler.
        /// </summary>
        private bool RetrieveVpnCertificate()
        {
            var claimsDistinguishedName = _tokenProvider.ClaimsToken!.Info.DistinguishedName;
            // The storage name combines the controller URL and the user's distinguished name, so
            // certificates for different controllers or users are kept apart.
            var certificateStorageName =
                ControllerCertificate.CreateCertificateStorageName(_coreApi.ControllerUrl, claimsDistinguishedName);
            // Passes this instance as the VPN certificate fetcher, together with secure storage
            // and the storage name. The provider returns whether retrieval succeeded.
            return _certificateProvider.RetrieveVpnCertificate(this, _secureStorage, certificateStorageName);
        }

        /// <summary>
        /// Shared by the claims token and on-boarding OTP flows. It stores a new on-boarding
        /// cookie, returns any password warning, saves the authentication data and starts the full
        /// device claims update.
        /// </summary>
        private async Task<PostAuthenticationResponse> HandlePostAuthenticationAsync(AuthenticationData authenticationData,
            string onBoardingKey)
        {
            // Used only when the caller had no key. The fallback key is built from the CA
            // certificate, the username in the returned claims token and the device info.
            onBoardingKey ??= ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, authenticationData.ClaimsToken.Info.Username, _systemInformationProvider.DeviceInfo);
            var response = new PostAuthenticationResponse();
            // A cookie is stored only when the controller sent one and a key exists; otherwise the
            // existing stored cookie is left as is.
            if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
            }

            if (authenticationData.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                response.PasswordWarning = authenticationData.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken.Info}]," +
                     $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," +
                     $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");

            // Saved before the device claims update, so anything that reads the token provider
            // during that update already sees the new authentication.
            _tokenProvider.AuthenticationData = authenticationData;
            // Downloads use the claims token just returned by the controller, captured in the
            // lambda, rather than the token provider's claims token.
            await RunDeviceClaimsUpdateAsync(authenticationData.OnDemandClaims, authenticationData.DeviceScriptChecksums,
                scriptsToDownload => _coreApi.DownloadScripts(authenticationData.ClaimsToken, scriptsToDownload));

            return response;
        }

        /// <summary>
        /// Retries once after a successful CA migration, and only for certificate errors flagged as
        /// an invalid CA. Every other failure, including a failed migration, rethrows the original
        /// exception.
        /// </summary>
        public ClaimsToken RefreshClaimsToken()
        {
            try
            {
                return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
            }
            catch (CertificateInvalidException certificateNotTrustedException)
            {
                if (certificateNotTrustedException.InvalidCa && MigrateNextCaCertificate())
                {
                    return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
                }

                throw;
            }
        }

        /// <summary>
        /// Returns false and clears the forced certification update when no next CA is stored for
        /// the controller host. Otherwise it reinitializes the connection with the next CA,
        /// migrates profile fingerprints and storage, and makes the next CA current.
        /// </summary>
        public bool MigrateNextCaCertificate()
        {
            var controllerUrl = _coreApi.ControllerUrl;
            Log.Info("SSL certificate of controller '" + controllerUrl.Url.Host +
                "' was not accepted. Trying the next CA certificate stored in the system.");
            // The next CA is looked up by the controller host name alone.
            string nextCaCertificate = _secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);

            if (string.IsNullOrEmpty(nextCaCertificate))
            {
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");
                return false;
            }

            // The core API is reinitialized first, so a retry by the caller already uses the new
            // CA.
            _coreApi.Initialize(controllerUrl, nextCaCertificate);

            Log.Info("Next CA certificate is in use. Migrating storage.");
            // Both migration steps must run while the certificate provider still holds the old CA.
            // Each reads it as the current certificate, and assigning the new CA first would make
            // old and new the same.
            MigrateProfilesCaFingerprints(nextCaCertificate);
            
            var currentOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            var nextCaCertificatePrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
            _secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, currentOnBoardingPrefix, nextCaCertificatePrefix);
            _certificateProvider.CaCertificate = nextCaCertificate;
            // A new CA forces a VPN certificate update, because the existing VPN certificate
            // belongs to the previous CA.
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            return true;
        }

        /// <summary>
        /// Reports failure through the return value instead of throwing for IO and HTTP errors. A
        /// null seed also gives false, and any other exception type propagates.
        /// </summary>
        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId,
            out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");
            otpSeed = null;
            try
            {
                otpSeed = _coreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken, providerId,
                    (identityProvider as CredentialProvider)?.Credentials.Password);
                if (otpSeed != null) return true;
            }
            catch (IOException exception)
            {
                Log.Error("Connection to controller during OTP seed initialization has failed. " +
                          $"Reason: {exception.Message}");
            }
            catch (HttpException exception)
            {
                Log.Error("Request to controller during OTP initialization has been rejected." +
                          $" Reason: (HTTP {exception.StatusCode}) {exception.Message}");
            }

            return false;
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");
            try
            {
                // Uses the same single CA-migration retry as RefreshClaimsToken. IO and HTTP
                // failures are turned into ErrorMessageException: IO errors keep their message,
                // and HTTP errors get the generic internal-error text.
                return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
            }
            catch (CertificateInvalidException certificateNotTrustedException)
            {
                if (certificateNotTrustedException.InvalidCa && MigrateNextCaCertificate())
                {
                    return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
                }

                throw;
            }
            catch (IOException exception)
            {
                Log.Error("Connection to controller during on-boarding OTP seed initialization has failed. " +
                          $"Reason: {exception.Message}");
                throw new ErrorMessageException(exception.Message);
            }
            catch (HttpException exception)
            {
                Log.Error("Request to controller during on-boarding OTP initialization has been rejected. " +
                          $"Reason: (HTTP {exception.StatusCode}) {exception.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Returns null when the user canceled after the controller accepted the OTP and a cookie
        /// key exists. Otherwise it returns the post-authentication result, or maps HTTP failures
        /// to login, RADIUS reinitialize or display-message exceptions.
        /// </summary>
        public async Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider,
            IOtpSeed seed, string otp, Func<bool> isCanceled)
        {
            Log.Info("Sending on-boarding OTP to controller.");
            try
            {
                // A push seed that asks for the password gets the provider's password as its OTP,
                // but only for credential providers; other providers keep the OTP the caller
                // entered.
                if (seed is PushOtp { SendPassword: true } && identityProvider is CredentialProvider credentialProvider)
                {
                    otp = credentialProvider.Credentials.Password;
                }

                // Only RADIUS challenges carry a state. For other seeds it is null.
                var state = (seed as RadiusChallenge)?.State;

                AuthenticationData authenticationData;
                try
                {
                    authenticationData = _coreApi.OnBoardWithOtp(
                    identityProvider, _tokenProvider.ClaimsToken, _systemInformationProvider.DeviceInfo, otp, state,
                    (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }
                catch (CertificateInvalidException certificateNotTrustedException)
                {
                    // Same single retry after CA migration as in the other controller calls; the
                    // OTP and state are resent unchanged.
                    if (certificateNotTrustedException.InvalidCa && MigrateNextCaCertificate())
                    {
                        authenticationData = _coreApi.OnBoardWithOtp(identityProvider, _tokenProvider.ClaimsToken, _systemInformationProvider.DeviceInfo, otp, state,
                            (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                    }
                    else
                    {
                        throw;
                    }
                }

                
                // The key is recomputed after any CA migration, so it uses the CA that is current
                // now.
                var key = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(
                                    _certificateProvider.CaCertificate, identityProvider, _systemInformationProvider.DeviceInfo);
                // On cancel the on-boarding cookie is still kept, so a later login can use it. If
                // the key is null, the cancel flag is ignored and authentication completes
                // normally.
                if (isCanceled() && key != null)
                {
                    Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP. Discarding the " +
                             "authentication response but storing the on-boarding cookie.");
                    _secureStorage.StoreOnBoardingCookie(key, authenticationData.OnBoardingCookie);
                    return null;
                }

                Log.Info("Successfully on-boarded with OTP.");

                var postAuthenticationResponse =
                    await HandlePostAuthenticationAsync(authenticationData, key);
                identityProvider.DiscardToken(false);
                return postAuthenticationResponse;
            }
            catch (HttpException exception) when (exception is not HttpPreconditionFailedException)
            {
                // A precondition-failed HTTP error is excluded by the filter, so it reaches the
                // caller unchanged.
                string message = null;
                if (exception.StatusCode == 401)
                {
                    var errorContract =
                        Serializer.ToObject<Contracts.Error.AuthenticationErrorContract>(exception.Body);

                    // A "Login" failure means the first authentication step expired. The
                    // provider's token is discarded, and OnBoardingLoginException signals that
                    // login must start again.
                    if (errorContract.FailureType == "Login")
                    {
                        Log.Info("On-boarding OTP authentication has failed because the " +
                                 "initial authentication has expired.");

                        identityProvider.DiscardToken(false);
                        throw new OnBoardingLoginException();
                    }

                    message = errorContract.Message;
                }

                // A RADIUS challenge with a state that fails with 401 or 500 asks the caller to
                // restart the challenge, carrying any 401 message along.
                if (!string.IsNullOrEmpty((seed as RadiusChallenge)?.State) &&
                    exception.StatusCode is 401 or 500)
                {
                    // Reinitialize
                    throw new RadiusReinitializeException(exception, message);
                }

                Log.Warn("Request to controller during on-boarding OTP authentication has been rejected." +
                         $" Reason: (HTTP {exception.StatusCode}) {exception.Message}");

                // Errors that are not invalid-input status codes are rethrown as the original
                // HttpException; only invalid-input errors become a user-facing OTP message.
                if (!HttpResponseCode.IsHttpErrorInvalidInput(exception.StatusCode))
                {
                    throw;
                }

                throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, true),
                    message);
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task, so every exception below is thrown
        /// directly to the caller instead of being stored in the task.
        /// </summary>
        public Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info,
            Func<bool> isCanceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");
            if (!_coreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            // When a password is needed, credential providers send their password and every other
            // provider sends the literal "push".
            if (info.SendPassword)
            {
                // OTP is sent without any password. Controller expects 'password' field though.

                // Push request can be sent without 'password' field, Radius also supports push.
                // If IdP configured as password provider, set info.Otp to password.
                info.Otp = identityProvider is CredentialProvider credentialProvider
                    ? credentialProvider.Credentials.Password
                    // Otherwise assume push. Radius does not allow blank passwords but allows 'push'
                    : "push";
            }

            try
            {
                var token = _coreApi.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken, info);

                // Checked after the controller call, so a token received after the user canceled
                // is logged and dropped without replacing the current claims token.
                if (isCanceled())
                {
                    Log.Info("Successfully got a new claims token with OTP for " +
                             $"{info.RemedyProperties.ClaimSuffix} but the OTP was canceled by user, so discarding it.");
                }
                else if (token != null)
                {
                    Log.Info("Successfully got a new claims token with OTP for " +
                             $"{info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = token;
                }
                else throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException exception)
            {
                Log.Error(
                    $"Connection to controller during OTP authentication has failed. Reason: {exception.Message}");
                throw new ErrorMessageException(exception.Message);
            }
            catch (HttpException exception)
            {
                string errorMessage = null;
                if (exception.StatusCode == 401)
                {
                    // Only a 401 body is parsed as an error contract. Other status codes leave the
                    // message null.
                    errorMessage = Serializer.ToObject<Contracts.Error.RestErrorContract>(exception.Body).Message;
                }

                // Unlike the on-boarding path, this checks the state stored in the request info,
                // not in a seed.
                if (info.State != null &&
                    exception.StatusCode is 401 or 500)
                {
                    // Reinitialize
                    throw new RadiusReinitializeException(exception, errorMessage);
                }

                Log.Error($"Request to controller during OTP authentication has been rejected. " +
                          $"Reason: (HTTP {exception.StatusCode}) {exception.Message}");

                // Unlike the on-boarding path, this always throws a display-message exception and
                // passes the invalid-input flag so the helper can pick the message.
                var invalidInput = HttpResponseCode.IsHttpErrorInvalidInput(exception.StatusCode);

                throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, invalidInput),
                    errorMessage);
            }
            catch (InvalidClaimsTokenException exception)
            {
                Log.Warn($"Claims token update failed: {exception.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Never throws for HTTP, IO or claims-token failures. It returns false and sets a
        /// user-facing error message instead, and it returns true only when a new claims token was
        /// stored.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info,
            out ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");
            errorMessage = null;
            if (!_coreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }
            try
            {
                var token = _coreApi.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken, info);
                if (token != null)
                {
                    Log.Info("Successfully got a new claims token with Password for " +
                                     $"{info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = token;
                    return true;
                }

                // A null token without an exception is reported as an internal error.
                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
            catch (HttpException exception)
            {
                Log.Error("Request to controller during Password authentication has been rejected. " +
                          $"Reason: (HTTP {exception.StatusCode}) {exception.Message}");
                var message = DisplayMessages.InternalError;
                // For invalid input the message is chosen by which credential was sent: a SAML
                // token first, then signed certificate data, then a plain password. Any other HTTP
                // failure keeps the internal-error message.
                if (HttpResponseCode.IsHttpErrorInvalidInput(exception.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        message = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        message = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        message = DisplayMessages.InvalidPassword;
                    }
                }

                errorMessage = new ErrorMessage(message);
            }
            catch (IOException exception)
            {
                Log.Error(
                    $"Connection to controller during Password authentication has failed. Reason: {exception.Message}");
                // The raw IO exception message is shown to the user.
                errorMessage = new ErrorMessage(exception.Message);
            }
            catch (InvalidClaimsTokenException exception)
            {
                Log.Warn($"Claims token update failed: {exception.Message}");
                errorMessage = new ErrorMessage(DisplayMessages.InvalidClaimsToken);
            }

            return false;
        }

        public async Task UploadLogsAsync(string id, string hostname, string zipPath)
        {
            try
            {
                // The claims token is read when the upload starts, and the id and hostname are
                // passed in a different order than this method's parameters.
                await _coreApi.UploadLogsAsync(_tokenProvider.ClaimsToken, zipPath, id, hostname)
                        .ConfigureAwait(false);
            }
            finally
            {
                // The zip file is deleted whether the upload succeeds or throws.
                File.Delete(zipPath);
            }
        }

        /// <summary>
        /// Compares lowercase SHA-256 thumbprints and does nothing if either certificate is
        /// missing. Callers must invoke it before the certificate provider's CA is replaced.
        /// </summary>
        private void MigrateProfilesCaFingerprints(string nextCaCertificate)
        {
            string newCaCertificateFingerprint = nextCaCertificate?.GetSha256ThumbprintLower();
            string currentCaCertificateFingerPrint =
                _certificateProvider.CaCertificate?.GetSha256ThumbprintLower();

            if (newCaCertificateFingerprint == null || currentCaCertificateFingerPrint == null)
            {
                return;
            }

            _setup.MigrateProfilesCaFingerprints(currentCaCertificateFingerPrint, newCaCertificateFingerprint);
        }

        public string SignVpnCertificate(string rsaPublicKey)
        {
            // Signs the given RSA public key using the current claims token; this is one of the
            // fetcher calls the certificate provider can make through this instance.
            return _coreApi.SignVpnCertificate(_tokenProvider.ClaimsToken, rsaPublicKey);
        }

        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            // Takes an explicit controller URL, so the CA can be fetched before Initialize has
            // stored one.
            return _coreApi.GetCaCertificate(controllerUrl);
        }

        public string GetNextCaCertificate()
        {
            // Asks the controller for its next CA certificate, authenticated with the current
            // claims token.
            return _coreApi.GetNextCaCertificate(_tokenProvider.ClaimsToken);
        }

        public void Logout()
        {
            // Sends the current claims token to the controller only; local tokens and saved device
            // claims are left in place.
            _coreApi.Logout(_tokenProvider.ClaimsToken);
        }
    }
}
