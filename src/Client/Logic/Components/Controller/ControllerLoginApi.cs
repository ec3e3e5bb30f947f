/*
 * Signs a client in to a controller. It loads the controller's CA certificate and checks it
 * against a pinned fingerprint, resolves the named identity provider, then fetches a claims token,
 * entitlement tokens and a VPN certificate, in that order. The stored controller URL and identity
 * provider are shared by every step and gate the later calls, so InitializeController must run
 * before LoginAsync or LoginWithOnBoardingOtpAsync. Transport, HTTP, certificate and parsing
 * errors become ErrorMessageException or IOErrorMessageException carrying display text. Many paths
 * first raise the failover event, which may replace that error with
 * CollectiveFailoverPendingException. A DNS responsiveness probe and a CleanUp/Dispose reset
 * complete the class.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using DnsClient;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Tcp;
using Shared.Client.Logic.Tcp.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Holds per-controller login state between calls: the URL and identity provider fields act as the
/// "initialized" markers checked by IsOperationValid and IsControllerInitialized.
/// </summary>
public class ControllerLoginApi : IControllerLoginApi, IDisposable
{
    /// <summary>
    /// Performs every controller request here; its own initialization is set in SetNewController
    /// and reset in CleanUp.
    /// </summary>
    private IControllerApi _controllerApi;
    private ICertificateProvider _certificateProvider;
    private ISecureStorage _secureStorage;
    private ITokenProvider _tokenProvider;
    /// <summary>
    /// Passed through to the CA certificate retrieval so that step can demand the CA be present in
    /// the system store.
    /// </summary>
    private bool _requireCaCertificateInSystemStorage;

    /// <summary>
    /// Set in SetNewController, before any network call, and cleared only by CleanUp; null means no
    /// controller has been chosen.
    /// </summary>
    private ControllerUrl _controllerUrl;
    /// <summary>
    /// Set by InitializeController and overwritten by LoginAsync with the provider carried in the
    /// login data.
    /// </summary>
    private IdentityProvider _identityProvider;

    /// <summary>
    /// One timeout shared by both DNS probe branches, so desktop and mobile give up after the same
    /// time.
    /// </summary>
    private readonly TimeSpan _dnsResponseTimeout;

    /// <summary>
    /// Only stores dependencies and fixes the DNS timeout at two seconds; no network work happens
    /// until InitializeController.
    /// </summary>
    public ControllerLoginApi(
        IControllerApi controllerApi,
        ICertificateProvider certificateProvider,
        ISecureStorage secureStorage, ITokenProvider tokenProvider, bool requireCaCertificateInSystemStorage)
    {
        _controllerApi = controllerApi;
        _certificateProvider = certificateProvider;
        _secureStorage = secureStorage;
        _tokenProvider = tokenProvider;
        _requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
        _dnsResponseTimeout = TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// Raised before many login errors are surfaced; a true result means a failover across
    /// controllers is about to take over.
    /// </summary>
    public event Func<Task<bool>> OnCollectiveFailoverTriggeredAsync;

    /// <summary>
    /// Either returns quietly, so the caller throws its own error, or throws
    /// CollectiveFailoverPendingException, which then replaces the caller's error.
    /// </summary>
    private async Task TriggerFailoverAsync()
    {
        // A false result, or no handler at all, lets the caller go on and throw the error it was
        // about to throw.
        if (await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false))
        {
            throw new CollectiveFailoverPendingException();
        }
    }

    /// <summary>
    /// Drops the claims token, authorization data and certificate-side login tokens, so a failed or
    /// reset login leaves no partial credentials behind.
    /// </summary>
    private void CleanLoginTokens()
    {
        _tokenProvider.ClaimsToken = null;
        _tokenProvider.AuthorizationData = null;
        _certificateProvider.CleanLoginTokens();
    }

    /// <summary>
    /// With the default argument only the controller URL is required; the token steps pass true so
    /// that a missing identity provider also fails. Example: after InitializeController, both
    /// fields are set and either call passes; after CleanUp, both calls throw.
    /// </summary>
    private void IsOperationValid(bool checkAll = false)
    {
        if (_controllerUrl == null)
        {
            Log.Error($"Login called without Controller URL.");
            throw new InvalidOperationException();
        }

        // LoginAsync uses this early exit because it assigns the identity provider itself right
        // after the check.
        if (checkAll == false)
            return;
        
        if (_identityProvider == null)
        {
            Log.Error($"Login called without Identity Provider.");
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// All three must hold; after CleanUp the URL and provider are null, so this returns false
    /// until InitializeController succeeds again.
    /// </summary>
    public bool IsControllerInitialized()
    {
        return _controllerUrl != null && _identityProvider != null && _controllerApi.IsInitialized;
    }

    /// <summary>
    /// Order matters: the controller and its CA are set up first, the certificate is pinned, and
    /// only then is the identity provider looked up over the now-trusted connection. Any failure
    /// leaves _identityProvider unchanged, although the URL has already been stored.
    /// </summary>
    public void InitializeController(ControllerUrl controllerUrl, string caFingerprint,
        string identityProviderName, string nextCaFingerprint, out IdentityProvider identityProvider,
        out string newCertificate, out string newCertificateFingerprint)
    {
        // Stays null unless a fingerprint check actually matches, so callers can tell that no new
        // pin was confirmed.
        newCertificateFingerprint = null;
        // Yields null when the API was initialized with an existing CA or when a CA migration took
        // place, and in those cases the pinning block below is skipped.
        SetNewController(controllerUrl, out newCertificate);
        
        // If the certificate is not provided we don't have to check fingerprint (no pinning)
        if (! string.IsNullOrEmpty(newCertificate))
        {
            // A certificate arrived but there is nothing to compare it with, so it is rejected
            // rather than accepted without a pin.
            if (string.IsNullOrEmpty(caFingerprint))
            {
                Log.Warn("No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }

            // Compared case-insensitively below, so lower-casing here does not affect matching.
            var certificateFingerprint = newCertificate.GetSha256ThumbprintLower();
            // Accepts either the current or the next pinned fingerprint, which lets a CA rollover
            // succeed while the client still holds the old pin.
            if (!CheckFingerprints(certificateFingerprint, caFingerprint, nextCaFingerprint, out newCertificateFingerprint))
            {
                // CheckFingerprints sets its out value even when it fails, so it is reset here to
                // keep callers from seeing a fingerprint that did not match.
                newCertificateFingerprint = null;
                Log.Warn($"CA fingerprint does not match the one from the URL. " +
                         $"URL: {caFingerprint}, Controller: {certificateFingerprint}\n" +
                         $"Full Certificate: {newCertificate}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
            
            Log.Info("CA fingerprint verified.");
        }
        
        // Errors from the lookup propagate to the caller, leaving the previous identity provider
        // in place.
        identityProvider = FetchIdentityProvider(identityProviderName);

        Log.Info($"Identity Provider {identityProviderName} found.");
        _identityProvider = identityProvider;
    }

    /// <summary>
    /// Example: a controller certificate of "ab12" with caFingerprint "AB12" matches the first test
    /// and returns caFingerprint. With caFingerprint "ff00" and next "AB12", it returns true with
    /// the next value. With both unmatched, it returns false.
    /// </summary>
    private static bool CheckFingerprints(string caFingerprintOnController, string caFingerprint, string nextCaFingerprint, out string matchingFingerprint)
    {
        if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
        {
            matchingFingerprint = caFingerprint;
            return true;
        }
        
        // Assigned before the test because an out parameter must be set on every path; a false
        // result makes the value meaningless.
        matchingFingerprint = nextCaFingerprint;
        // An empty next fingerprint is refused outright, so a missing next pin never counts as a
        // match.
        return !string.IsNullOrEmpty(nextCaFingerprint)
               && caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Turns certificate retrieval and API initialization failures into user-facing errors. The URL
    /// is stored first, so it stays set even when this throws.
    /// </summary>
    private void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
    {
        _controllerUrl = controllerUrl;
        
        Log.Debug($"HostInfo '{controllerUrl}'");

        try
        {
            // Any CertificateInvalidException raised during retrieval itself skips the migration
            // attempt and falls to the outer handler.
            newCertificate = _certificateProvider.RetrieveCaCertificate(controllerUrl, _controllerApi,
                _secureStorage, _requireCaCertificateInSystemStorage);
            try
            {
                // Falls back to the provider's already known CA when retrieval returned no new
                // certificate.
                _controllerApi.Initialize(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate);
            }
            catch (CertificateInvalidException certificateInvalidException)
            {
                // After a failed initialization the retrieved certificate must not be offered for
                // pinning, so InitializeController skips the fingerprint check.
                newCertificate = null;
                // Only a CA-level failure can be rescued by switching to the next CA; if the
                // switch succeeds, setup continues with no error and no new certificate.
                if (!certificateInvalidException.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                {
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }
            }
        }
        catch (ApiVersionIncompatibleException ex)
        {
            newCertificate = null;
            Log.Error(
                $"Incompatible API version with controller '{controllerUrl}'. Details: {ex.Message}]");
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (CertificateInvalidException ex)
        {
            Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. " +
                      $"Details: {ex.Message}");
            throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
        }
        catch (HttpException ex)
        {
            // Statuses below 500 are read as "not a controller", while 500 and above count as a
            // server fault. Example: 404 maps to NotAController and 503 to InternalError.
            if (ex.StatusCode < 500)
            {
                Log.Error(
                    $"Request to controller '{_controllerUrl}' during provider CA retrieval " +
                    $"has been rejected with {ex.StatusCode}.");
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }

            Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                      $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (IOException ex)
        {
            Log.Error(
                $"First connection to controller '{controllerUrl}' has failed. Details: {ex.Message}");
            // Keeps the low-level IO message as the display text, so network failures stay
            // distinguishable from other errors.
            throw new IOErrorMessageException(ex.Message);
        }
    }

    /// <summary>
    /// Converts the controller's provider contract into a usable IdentityProvider; an unknown name
    /// gives a null contract and the InvalidIdentityProvider message.
    /// </summary>
    private IdentityProvider FetchIdentityProvider(string identityProviderName)
    {
        try
        {
            var provider = _controllerApi.FetchIdentityProviderByName(identityProviderName);
            if (provider == null)
            {
                Log.Info($"Identity Provider {identityProviderName} could not be found.");
                throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
            }

            return IdentityProvider.CreateDefaultProviderFromContract(provider);
        }
        catch (HttpException ex)
        {
            // Uses the same status split as in SetNewController, below 500 versus 500 and above.
            if (ex.StatusCode < 500)
            {
                Log.Error(
                    $"Request to controller '{_controllerUrl}' during provider name retrieval " +
                    $"has been rejected with {ex.StatusCode}.");
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }

            Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                      $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// Logins the User to the Controller
    /// </summary>
    /// <param name="loginData">Login options.</param>
    /// <param name="displayMessages">Information messages to display for phone end users</param>
    public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
    {
        // Only the URL is checked, because the provider is taken from loginData on the next line,
        // so InitializeController's provider is replaced here.
        IsOperationValid();
        _identityProvider = loginData.IdentityProvider;
        
        Log.Info($"Logging in using '{_identityProvider.Name}'.");

        try
        {
            // Runs the three steps in sequence; a failure at any step skips the rest and lands in
            // the handlers below.
            await LoginControllerAsync(loginData, displayMessages).ConfigureAwait(false);
            await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
            await UpdateVpnTokenAsync().ConfigureAwait(false);
            Log.Debug($"Successfully retrieved all tokens during login.");
        }
        catch (NoEntitlementException)
        {
            // Every handled failure clears tokens before rethrowing, so a half-finished login
            // leaves no claims or entitlement tokens. Exception types not caught here propagate
            // without this cleanup.
            CleanLoginTokens();
            throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info($"Login aborted due to collective failover during token retrieval.");
            CleanLoginTokens();
            // Rethrown unchanged so the failover logic can recognise it.
            throw;
        }
        catch (ErrorMessageException)
        {
            Log.Debug($"Failed to login.");
            CleanLoginTokens();
            throw;
        }
        catch (ApiVersionIncompatibleException ex)
        {
            Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {ex.Message}]");
            CleanLoginTokens();
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (OnBoardingOtpException)
        {
            Log.Info($"Two factor authentication required for on-boarding.");
            CleanLoginTokens();
            // Passed on so the caller can collect an OTP; the OTP itself is then checked by
            // LoginWithOnBoardingOtpAsync.
            throw;
        }
        catch (CertificateInvalidException ex)
        {
            Log.Error(
                $"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {ex.Message}");
            CleanLoginTokens();
            throw new ErrorMessageException(ex.Message);
        }
    }

    /// <summary>
    /// Validates the OTP and retrieve the on-boarding token.
    /// </summary>
    public async Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled)
    {
        // Requires both URL and provider, because the OTP is validated against the stored provider
        // rather than the one in loginData.
        IsOperationValid(true);

        try
        {
            // Takes the place of the claims-token step in LoginAsync: the seed carried in
            // loginData and the user's OTP are validated, and the entitlement and VPN steps then
            // follow as usual.
            var response = await _controllerApi.ValidateOnBoardingOtpAsync(_identityProvider,
                loginData.OnBoardingOtpSeed, otp, isCanceled).ConfigureAwait(false);
            // The response may be null, in which case no warning is queued.
            AddPasswordWarningUserActionIfNeeded(loginData, response?.PasswordWarning);
            // Unlike LoginAsync, failures here do not clear login tokens; the handlers below only
            // remap errors, most after raising failover.
            await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
            await UpdateVpnTokenAsync().ConfigureAwait(false);
            Log.Debug($"Successfully retrieved all tokens during login.");
        }
        catch (NoEntitlementException)
        {
            // Just let the saml provider re-try the entitlement.
            if (loginData.IdentityProvider is SamlProvider)
                throw;
            
            // Non-SAML providers get a display message instead of the raw exception.
            throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
        }
        catch (ApiVersionIncompatibleException ex)
        {
            Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {ex.Message}]");
            // When failover takes over, CollectiveFailoverPendingException is thrown in place of
            // the error on the next line.
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (CertificateInvalidException ex)
        {
            Log.Error(
                $"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {ex.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(ex.Message);
        }
        catch (IOException ex)
        {
            Log.Error("Connection to controller during on-boarding OTP authentication has failed. Reason: " +
                      ex.Message);
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(ex.Message);
        }
        catch (HttpException)
        {
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (ArgumentException ex)
        {
            // The argument error text is appended in parentheses so that administrators can
            // identify the cause.
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + ex.Message + ")");
        }
        catch (FormatException ex)
        {
            Log.Error($"JSON parsing error. {ex}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
    }

    /// <summary>
    /// Gets provider details from controller
    /// </summary>
    /// <param name="providerName"></param>
    /// <returns>The SAML provider name object </returns>
    public async Task<ProviderNameObject> GetProviderDetailsAsync(string providerName)
    {
        // Returns the raw contract, which may be null, without converting it or checking that a
        // controller was initialized.
        try
        {
            Log.Info($"Fetching provider details for '{providerName}'.");
            return _controllerApi.FetchIdentityProviderByName(providerName);
        }
        catch (CertificateInvalidException ex)
        {
            // A CA-level certificate error is retried once after moving to the next CA. Errors
            // from that retry occur inside this catch block, so the IO and HTTP handlers below do
            // not see them.
            if (!ex.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                throw new IOErrorMessageException(ex.Message);
            
            // CA certificate migrated
            return _controllerApi.FetchIdentityProviderByName(providerName);
        }
        catch (IOException ex)
        {
            // Raises failover before reporting the connection failure.
            Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {ex.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
        }
        catch (HttpException ex)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// Initialize the first log-in with controller and fetch the claims token.
    /// </summary>
    private async Task LoginControllerAsync([NotNull] LoginData loginData,
        AuthenticationDisplayMessages authenticationDisplayMessage)
    {
        // Performs the first authentication step, which yields the claims token, and maps the many
        // HTTP outcomes to login errors.
        Log.Info($"Authenticating for the first time. {loginData.IdentityProvider.Name}");
        // Certificate-side login tokens are cleared before authenticating, so a retry never reuses
        // stale ones.
        _certificateProvider.CleanLoginTokens();
        PostAuthenticationResponse response;
        try
        {
            response = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
            // A null response is turned into ArgumentNullException; the ArgumentException handler
            // of this same try then catches it, raises failover and reports "contact your
            // administrator".
            if (response == null)
                throw new ArgumentNullException(nameof(response));
            
            AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
        }
        catch (CertificateInvalidException ex)
        {
            // Same single CA-migration retry as elsewhere; non-CA certificate errors, or a failed
            // migration, rethrow to LoginAsync, which reports the certificate message.
            if (!ex.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                throw;
            
            // CA certificate migrated
            var migratedResponse = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
            // Exceptions from this retry escape the other handlers of this try and go straight to
            // LoginAsync.
            AddPasswordWarningUserActionIfNeeded(loginData, migratedResponse.PasswordWarning);
        }
        catch (HttpSeeOtherException)
        {
            // Rethrown as is, so none of the handlers below, including the general HTTP one, logs
            // it or raises failover.
            throw;
        }
        catch (HttpNotAcceptableException ex)
        {
            // A not-acceptable reply is treated as an API version mismatch, which LoginAsync maps
            // to ApiIncompatibleError.
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ApiVersionIncompatibleException(ex.Message, ex);
        }
        catch (IOException ex)
        {
            Log.Error(
                $"Connection to controller '{_controllerUrl}' during login has failed. Reason: {ex.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(ex.Message);
        }
        catch (HttpUnauthorizedException)
        {
            // Bad credentials raise no failover, because another controller would reject them too.
            Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
            // _identityProvider is the same object as loginData.IdentityProvider here, as
            // LoginAsync assigned it, so its cached tokens, including the refresh token, are
            // discarded.
            _identityProvider.DiscardToken(clearRefreshToken: true);
            throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
        }
        catch (HttpPreconditionFailedException ex)
        {
            // The platform send this response when the validation on the heimdall or boot fails if the user is enabled for on-boarding OTP authentication.
            var onBoardingContract = Serializer.ToObject<OnBoardingRestErrorContract>(ex.Body);
            // The error body tells an OTP requirement apart from a plain on-boarding failure. Only
            // the former raises OnBoardingOtpException, carrying the message and username shown to
            // the user.
            if (onBoardingContract.OtpRequired)
            {
                throw new OnBoardingOtpException
                {
                    OtpMessage = onBoardingContract.OtpMessage,
                    Username = onBoardingContract.Username
                };
            }

            Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. {onBoardingContract.Message}");
            throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
        }
        catch (HttpException ex)
        {
            Log.Error(
                $"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            // Cryptographic failures keep their own message and raise no failover.
            throw new ErrorMessageException(ex.Message);
        }
        catch (ArgumentException ex)
        {
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + ex.Message + ")");
        }
        catch (FormatException ex)
        {
            Log.Error($"JSON parsing error. {ex}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
    }

    /// <summary>
    /// Queues a password warning for the UI only when the controller sent one; a null warning
    /// leaves the consumables untouched.
    /// </summary>
    private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData,
        PasswordWarningContract passwordWarning)
    {
        if (passwordWarning == null) return;
        loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
    }

    /// <summary>
    /// Fetches entitlement tokens after the claims step; an empty token set counts as "no
    /// entitlement" rather than as success.
    /// </summary>
    private async Task RetrieveEntitlementTokenAsync(LoginData loginData)
    {
        IsOperationValid(true);
        try
        {
            Log.Info("Getting entitlement tokens for the first time.");

            var authorizationData =
                await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);

            // Example: zero tokens throw NoEntitlementException, which LoginAsync turns into
            // NoEntitlementToken and which LoginWithOnBoardingOtpAsync rethrows for SAML
            // providers.
            if (authorizationData.Tokens.Count > 0)
            {
                Log.Debug("Successfully retrieved entitlement token(s) during login.");
                UpdateLoginData(loginData, authorizationData);
            }
            else
            {
                Log.Info("No entitlement token could be retrieved during login.");
                throw new NoEntitlementException();
            }
        }
        catch (IOException ex)
        {
            Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                      $" Reason: {ex.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(ex.Message);
        }
        catch (HttpLicenseException ex)
        {
            // The license error keeps the HTTP status code next to the display message.
            Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.LicenseError, ex.StatusCode);
        }
        catch (HttpException ex)
        {
            Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                      $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(ex.Message);
        }
        catch (FormatException ex)
        {
            Log.Error($"JSON parsing error. {ex}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
        catch (InvalidClaimsTokenException ex)
        {
            // An invalid claims token raises no failover; the user is told to sign in again
            // instead.
            Log.Warn($"Claims token update failed: " + ex.Message);
            throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
        }
    }

    /// <summary>
    /// Copies controller-sent settings into the login data for the UI: an optional full-screen
    /// message of the day keyed by the controller host, and the forced keep-me-signed-in setting.
    /// </summary>
    private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
    {
        if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
        {
            loginData.Consumables.Add(MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url.Host, authorizationData.MessageOfTheDay));
        }

        // Overwritten on every call, so a missing ClientSettings sets it to null instead of
        // keeping an earlier value.
        loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
    }

    /// <summary>
    /// Last login step; the certificate call is synchronous, and the method is async only so that
    /// failover can be awaited.
    /// </summary>
    private async Task UpdateVpnTokenAsync()
    {
        IsOperationValid(true);

        try
        {
            Log.Info("Updating vpn certificate.");

            var result = _controllerApi.UpdateVpnCertificate();
            if (result)
            {
                Log.Debug("Successfully retrieved vpn certificate during login.");
            }
            else
            {
                // A false result is not an exception from the API, so it is turned into the
                // generic LoginFailed message here.
                Log.Info("Vpn certificate could not be retrieved during login.");
                throw new ErrorMessageException(DisplayMessages.LoginFailed);
            }
        }
        catch (IOException ex)
        {
            Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                      $" Reason: {ex.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(ex.Message);
        }
        catch (HttpException ex)
        {
            Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                      $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(ex.Message);
        }
    }

    /// <summary>
    /// Configure and generate the OTP seed to validate the OTP to the controller.
    /// Return the data to build the OTP QRCode to validate on the Authenticator APP
    /// The OTP seed is also needed to validate the OTP
    /// </summary>
    /// <returns>the OTP seed and the OTP QR Code</returns>
    public IOtpSeed InitializeOnBoardingOtpSeed()
    {
        // Uses whatever provider is currently stored, from InitializeController or LoginAsync; no
        // IsOperationValid check runs here.
        return _controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);
    }

    /// <summary>
    /// Evaluated on every access, so the branch follows the current runtime platform.
    /// </summary>
    private static bool IsMobile => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();
    
    /// <summary>
    /// Resolves the controller host to determine whether DNS is responsive.
    /// On mobile (Android/iOS) resolution is delegated to the platform resolver
    /// (<see cref="Dns.GetHostAddressesAsync(string,System.Threading.CancellationToken)"/>).
    /// On every other platform a DnsClient query is used.
    /// </summary>
    public async Task<bool> IsDnsResponsive()
    {
        // Each branch catches every exception and reports false, so callers never see a DNS error.
        if (IsMobile)
        {
            return await HandleMobileIsDnsResponsive();
        }

        try
        {
            // A new client is built per call, with caching disabled below, so each probe really
            // asks a server.
            var lookup = new LookupClient();
            var dnsQuestion = new DnsQuestion(_controllerUrl.Url.Host,
                QueryType.A, QueryClass.IN);

            // The answer records are never inspected: finishing the query without an exception
            // within the timeout counts as responsive.
            var options = new DnsQueryAndServerOptions
            {
                UseCache = false,
                // Explicit timeout so the cancellation path matches the mobile branch
                Timeout = _dnsResponseTimeout
            };

            await lookup.QueryAsync(dnsQuestion, options);
            return true;
        }
        catch (Exception e)
        {
            // This also covers a null controller URL, since the host dereference above happens
            // inside the try.
            Log.Debug("DNS lookup failed: " + e.Message);
            return false;
        }
    }

    private async Task<bool> HandleMobileIsDnsResponsive()
    {
        // Null-safe, unlike the desktop branch; a missing or blank host reports not responsive
        // without any lookup.
        var host = _controllerUrl?.Url?.Host;
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        try
        {
            // The source cancels after the shared two seconds, and the resulting cancellation is
            // caught below as a failure.
            using var cts = new CancellationTokenSource(_dnsResponseTimeout);
            var addresses = await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
            // An empty address list counts as unresponsive even though the resolver answered.
            return addresses is { Length: > 0 };
        }
        catch (Exception e)
        {
            Log.Debug("DNS resolution failed for host '" + host + "': " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns the object to its pre-initialization state: tokens cleared and URL and provider
    /// forgotten, so IsOperationValid throws until InitializeController runs again.
    /// </summary>
    public void CleanUp()
    {
        CleanLoginTokens();
        _controllerUrl = null;
        _identityProvider = null;

        _controllerApi.CleanUp();
    }

    /// <summary>
    /// Disposal performs the same reset as CleanUp, including the controller API cleanup.
    /// </summary>
    public void Dispose()
    {
        CleanUp();
    }
}
