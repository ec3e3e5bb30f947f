/*
 * Talks to the controller over REST: setup and version check, sign-in with its second factors,
 * authorization, token refresh, device scripts, certificates, log upload and logout. Requests
 * other than the log upload go through Send. Send copies the factory, URL and CA certificate under
 * _lock, opens a connection through Connect (which records it in _inFlight), sends the request
 * with headers from CreateHeaders, and releases the connection. Initialize or ReinitializeFetcher
 * must run before any call that uses the stored settings; otherwise Send throws
 * InvalidOperationException. ResetConnection and CleanUp dispose every connection recorded in
 * _inFlight, whichever thread its request runs on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Communication.Rest;
using Shared.Communication.Rest.Factory;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Http.Header;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The REST requests to the controller. The requests are synchronous, except the log upload;
/// a push OTP may keep one waiting while others run, and ResetConnection aborts what is in flight.
/// Each request opens its own connection, pinned to the CA certificate given to Initialize, and
/// tries the controller's next address when one cannot be reached. Every request carries the API
/// version in the "Api-Version" header; a controller that does not speak it answers 406.
/// </summary>
public class ControllerCoreApi
{
    /// <summary>
    /// Sent as Api-Version until ReinitializeFetcher sets another value; Initialize always checks
    /// with this one.
    /// </summary>
    public const int CurrentApiVersion = 1;

    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    private readonly int _connectionTimeout;
    /// <summary>
    /// Guards _inFlight and the settings ReinitializeFetcher swaps, so a request reads the factory,
    /// URL and CA certificate together.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Connections in use by a request right now. AbortInFlight disposes them, and that is how a
    /// waiting request is cut short.
    /// </summary>
    private readonly HashSet<RestBase> _inFlight = new();
    private JsonRestConnectionFactory _connectionFactory;
    private string _caCertificate;
    private int _apiVersion = CurrentApiVersion;

    /// <summary>
    /// connectionTimeout goes to every JsonRestConnectionFactory this class creates. The override
    /// provider may be null; then no source IP is forced, and nothing is re-resolved on its
    /// changes.
    /// </summary>
    public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _connectionTimeout = connectionTimeout;
        if (_overrideSrcIpProvider != null)
        {
            // A new override source address aborts what is in flight and resolves the controller
            // again. Each later connection reads OverrideSrcIp anew in Connect.
            _overrideSrcIpProvider.OnOverrideSrcUpdated += ResetConnection;
        }
    }

    public bool IsInitialized { get; private set; }

    public ControllerUrl ControllerUrl { get; private set; }

    /// <summary>
    /// Resolves the controller and asks for its API version over TLS pinned to the CA: throws
    /// CertificateInvalidException when the controller's certificate is not under that CA, and
    /// ApiVersionIncompatibleException when the controller does not speak this version.
    /// </summary>
    public void Initialize(ControllerUrl controllerUrl, string caCertificate)
    {
        // Settings are stored before the check, so even a failed Initialize leaves the factory,
        // URL and CA certificate in place for later calls.
        ReinitializeFetcher(controllerUrl, CurrentApiVersion, caCertificate);
        // Cleared first and set only after /api/version answers; any exception leaves it false.
        IsInitialized = false;
        try
        {
            Send<object>(HttpMethod.Get, "/api/version", null, null);
        }
        catch (HttpNotAcceptableException e)
        {
            // A 406 on the version check means the controller does not accept CurrentApiVersion.
            throw new ApiVersionIncompatibleException(e.Message, e);
        }

        IsInitialized = true;
    }

    public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
    {
        lock (_lock)
        {
            ControllerUrl = controllerUrl;
            _apiVersion = apiVersion;
            _caCertificate = caCertificate;
            // A fresh factory for the new URL. Its addresses are resolved by ResetConnection
            // below, outside the lock.
            _connectionFactory = new JsonRestConnectionFactory(controllerUrl.Url, _connectionTimeout);
        }

        // Also aborts requests still running against the old settings.
        ResetConnection();
    }

    public void CleanUp()
    {
        IsInitialized = false;
        AbortInFlight();
    }

    /// <summary>
    /// Aborts the requests in flight (a waiting push OTP among them) and resolves the controller
    /// again.
    /// </summary>
    public void ResetConnection()
    {
        AbortInFlight();
        JsonRestConnectionFactory factory;
        lock (_lock)
        {
            factory = _connectionFactory;
        }

        // The factory is null before the first ReinitializeFetcher, and then there is nothing to
        // resolve.
        factory?.ResolveIps();
    }

    /// <summary>
    /// Fetches the CA certificate without pinning: none is known yet, the caller checks the
    /// fingerprint from the profile link afterwards.
    /// </summary>
    public string GetCaCertificate(ControllerUrl controllerUrl)
    {
        // A separate factory, so the stored settings stay untouched and this call works before
        // Initialize.
        var factory = new JsonRestConnectionFactory(controllerUrl.Url, _connectionTimeout);
        factory.ResolveIps();
        try
        {
            // caCertificate is passed as an explicit null, which Send keeps instead of taking the
            // stored certificate.
            return Send<CertificateResponse>(HttpMethod.Get, "/api/ca-certificate", null, null,
                factory: factory, controllerUrl: controllerUrl, caCertificate: null)?.Certificate;
        }
        catch (HttpNotAcceptableException e)
        {
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
    }

    /// <summary>
    /// The controller's next CA certificate; HttpNotFoundException when there is none.
    /// </summary>
    public string GetNextCaCertificate(ClaimsToken claimsToken)
    {
        return Send<CertificateResponse>(HttpMethod.Get, "/api/ca-certificate/next", null, claimsToken)?.Certificate;
    }

    public ProviderNameObject GetIdentityProviderByName(string name)
    {
        // Fetches the full list on every call; returns null when no provider matches.
        return GetIdentityProviders().FirstOrDefault(provider => provider.Name == name);
    }

    public ProviderNameObject GetIdentityProviderById(Guid id)
    {
        return GetIdentityProviders().FirstOrDefault(provider => provider.Id == id);
    }

    private List<ProviderNameObject> GetIdentityProviders()
    {
        // A null body becomes an empty list.
        return Send<List<ProviderNameObject>>(HttpMethod.Get, "/api/identity-providers", null, null) ?? [];
    }

    public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo device, ClaimsToken claimsToken,
        string onBoardingCookie)
    {
        var body = CreateProviderBody(provider, device, claimsToken);
        // Added after CreateProviderBody, so the cookie goes with the first factor; a null cookie
        // is still sent under its key.
        body["onBoardingCookie"] = onBoardingCookie;
        return ToAuthenticationData(Send<AuthenticationResponse>(HttpMethod.Post, "/api/authentication", body, null));
    }

    /// <summary>
    /// Never null: an empty token list means no entitlement.
    /// </summary>
    public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
    {
        // A null deviceClaimsToken is sent as an explicit null field.
        var body = new Dictionary<string, object>
        {
            ["deviceClaimsToken"] = deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken)
        };
        // A null reply is treated as an empty one, so the result has no tokens instead of failing.
        var response = Send<AuthorizationResponse>(HttpMethod.Post, "/api/authorization", body, claimsToken) ??
                       new AuthorizationResponse();
        var tokens = (response.EntitlementTokens ?? []).Select(TokenParser.ParseEntitlementToken).ToList();
        // SiteEntitlements lines up with Tokens by index: with two entitlement tokens,
        // SiteEntitlements[1] belongs to Tokens[1]. Without ProxyAutoConfig, the URL is null and
        // Persist is false.
        return new AuthorizationData
        {
            Tokens = tokens,
            SiteEntitlements = tokens.Select(token => token.SiteEntitlements).ToList(),
            RingfenceRules = response.RingfenceRules ?? [],
            ProxyAutoConfigUrl = response.ProxyAutoConfig?.Url,
            ProxyAutoConfigPersist = response.ProxyAutoConfig?.Persist ?? false,
            TrustedNetworkCheckDnsSuffix = response.TrustedNetworkCheckDnsSuffix,
            ClientSettings = response.ClientSettings,
            ProfileSettings = response.ProfileSettings,
            HelpUrl = response.HelpUrl,
            MessageOfTheDay = response.MessageOfTheDay,
            ClaimsToken = ParseOptionalClaimsToken(response.ClaimsToken),
            ClientUpdateUrl = response.ClientUpdateUrl,
            ForceClientUpdate = response.ForceClientUpdate
        };
    }

    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
    {
        // Null when the controller sends no token or an empty one.
        return ParseOptionalClaimsToken(Send<ClaimsTokenResponse>(HttpMethod.Post, "/api/authentication/refresh", null,
            claimsToken)?.ClaimsToken);
    }

    public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
    {
        var body = new Dictionary<string, object> { ["providerId"] = providerId, ["password"] = password };
        // Null when the controller sends no body.
        return Send<OtpInitializationResponseContract>(HttpMethod.Post, "/api/otp/initialize", body, claimsToken)?.ToSeed();
    }

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo device)
    {
        // For a user still on-boarding: there is no claims token, so the body carries the first
        // factor instead.
        return Send<OtpInitializationResponseContract>(HttpMethod.Post, "/api/authentication/otp/initialize",
            CreateProviderBody(provider, device, null), null)?.ToSeed();
    }

    /// <summary>
    /// The controller may wait up to timeout seconds for a push or RADIUS answer.
    /// </summary>
    public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo device,
        string otp, string state, int timeout)
    {
        var body = CreateProviderBody(provider, device, claimsToken);
        body["otp"] = otp;
        body["state"] = state;
        // timeout is handed to the request as its extraTimeout.
        return ToAuthenticationData(Send<AuthenticationResponse>(HttpMethod.Post, "/api/authentication/otp", body, null,
            timeout));
    }

    public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
    {
        // Missing RemedyProperties leave claimSuffix and providerId null, and they are still sent.
        var body = new Dictionary<string, object>
        {
            ["claimSuffix"] = info.RemedyProperties?.ClaimSuffix,
            ["providerId"] = info.RemedyProperties?.ProviderId,
            ["otp"] = info.Otp,
            ["state"] = info.State,
            ["push"] = info.Push,
            ["fido2"] = info.FIDO2
        };
        return ParseOptionalClaimsToken(Send<ClaimsTokenResponse>(HttpMethod.Post, "/api/claims-token/otp", body,
            claimsToken, info.Timeout)?.ClaimsToken);
    }

    public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
    {
        var body = new Dictionary<string, object>
        {
            ["claimSuffix"] = info.RemedyProperties?.ClaimSuffix,
            ["providerId"] = info.RemedyProperties?.ProviderId,
            ["password"] = info.Password,
            ["signedData"] = info.SignedData,
            ["samlToken"] = info.SamlToken,
            ["idToken"] = info.IdToken
        };
        return ParseOptionalClaimsToken(Send<ClaimsTokenResponse>(HttpMethod.Post, "/api/claims-token/password", body,
            claimsToken)?.ClaimsToken);
    }

    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> names)
    {
        // Null names send an empty list, and a null reply returns an empty list.
        var body = new Dictionary<string, object> { ["names"] = names?.ToList() ?? [] };
        return Send<List<DeviceScriptFileContract>>(HttpMethod.Post, "/api/device-scripts", body, claimsToken) ?? [];
    }

    /// <summary>
    /// The controller's CA signs a certificate for the claims token's user over this public key;
    /// null when it sends none.
    /// </summary>
    public string SignVpnCertificate(ClaimsToken claimsToken, string rsaPublicKey)
    {
        var body = new Dictionary<string, object> { ["publicKey"] = rsaPublicKey };
        return Send<CertificateResponse>(HttpMethod.Post, "/api/vpn-certificate", body, claimsToken)?.Certificate;
    }

    public Task UploadLogsAsync(ClaimsToken claimsToken, string zipPath, string id, string hostname)
    {
        // A null id or hostname becomes an empty value; both are escaped for the query string.
        var location = $"/api/logs?id={Uri.EscapeDataString(id ?? "")}&hostname={Uri.EscapeDataString(hostname ?? "")}";
        // Runs on the thread pool with its own connection. Connect registers that connection in
        // _inFlight, so ResetConnection and CleanUp can abort an upload too.
        return Task.Run(async () =>
        {
            var rest = Connect(_connectionFactory, ControllerUrl, _caCertificate);
            try
            {
                await rest.UploadAsync(location, zipPath, CreateHeaders(claimsToken)).ConfigureAwait(false);
            }
            finally
            {
                Release(rest);
            }
        });
    }

    public void Logout(ClaimsToken claimsToken)
    {
        Send<object>(HttpMethod.Post, "/api/logout", null, claimsToken);
    }

    private T Send<T>(HttpMethod method, string location, object body, ClaimsToken claimsToken, int extraTimeout = 0,
        JsonRestConnectionFactory factory = null, ControllerUrl controllerUrl = null, string caCertificate = "")
    {
        JsonRestConnectionFactory connectionFactory;
        lock (_lock)
        {
            // An explicit factory wins, otherwise the stored one is used; having neither means no
            // setup has run yet.
            connectionFactory = factory ?? _connectionFactory ??
                throw new InvalidOperationException("The controller API is not initialized.");
            // Settings are copied under the lock, so a concurrent ReinitializeFetcher cannot mix
            // old and new values within one request.
            controllerUrl ??= ControllerUrl;
            // The default value marks the certificate as not given, and the stored CA certificate
            // is used. An explicit null, as from GetCaCertificate, stays null.
            if (caCertificate == "")
            {
                caCertificate = _caCertificate;
            }
        }

        var rest = Connect(connectionFactory, controllerUrl, caCertificate);
        try
        {
            Log.Debug($"{method} {controllerUrl.Url.Host}{location}");
            // JsonObject is the parsed body. It may be null, and the public methods turn that into
            // their own defaults or errors.
            return rest.Request<T>(method, location, body, CreateHeaders(claimsToken), extraTimeout).JsonObject;
        }
        catch (ObjectDisposedException e)
        {
            // An ObjectDisposedException, such as one from a connection AbortInFlight disposed, is
            // rethrown as an IOException with the original inside.
            throw new IOException("The request was aborted.", e);
        }
        finally
        {
            // Runs on success and failure alike, so a finished connection leaves _inFlight.
            Release(rest);
        }
    }

    /// <summary>
    /// Connects to the first address that answers; the next one is tried while the controller has
    /// more addresses.
    /// </summary>
    private RestBase Connect(JsonRestConnectionFactory factory, ControllerUrl controllerUrl, string caCertificate)
    {
        // Loops until a connection is made or the factory runs out of addresses.
        while (true)
        {
            try
            {
                var rest = factory.CreateRest(caCertificate, controllerUrl.Spa, _overrideSrcIpProvider?.OverrideSrcIp);
                lock (_lock)
                {
                    // Registered before it is returned, so an abort can reach it as soon as its
                    // request starts.
                    _inFlight.Add(rest);
                }

                return rest;
            }
            catch (IOException e)
            {
                // Each failure moves the factory to its next address. When the factory reports no
                // more, the IOException goes to the caller.
                factory.NextIp();
                if (!factory.HasMoreIps())
                {
                    throw;
                }

                Log.Info($"Controller '{controllerUrl}' could not be reached ({e.Message}). Trying its next address.");
            }
        }
    }

    private void Release(RestBase rest)
    {
        lock (_lock)
        {
            _inFlight.Remove(rest);
        }

        rest.Dispose();
    }

    private void AbortInFlight()
    {
        List<RestBase> inFlight;
        lock (_lock)
        {
            // A copy is taken and the set cleared under the lock, then disposed outside it, so
            // disposing does not hold up Connect or Release.
            inFlight = _inFlight.ToList();
            _inFlight.Clear();
        }

        foreach (var rest in inFlight)
        {
            rest.Dispose();
        }
    }

    private HttpHeaderDictionary CreateHeaders(ClaimsToken claimsToken)
    {
        var headers = new HttpHeaderDictionary();
        // Every request names its API version; _apiVersion is the value last set by
        // ReinitializeFetcher.
        headers.Add("Api-Version", _apiVersion.ToString());
        // Requests without a claims token, or with a null Token, go without Authorization.
        if (claimsToken?.Token != null)
        {
            headers.Add("Authorization", "Bearer " + claimsToken.Token);
        }

        return headers;
    }

    /// <summary>
    /// The first factor of a sign-in: the provider's name and kind, what the user gave for it,
    /// the device, and the current claims token if there is one.
    /// </summary>
    private static Dictionary<string, object> CreateProviderBody(IdentityProvider provider, DeviceInfo device,
        ClaimsToken claimsToken)
    {
        // device is always sent as an object; a null DeviceInfo sends its three fields as null.
        var body = new Dictionary<string, object>
        {
            ["providerName"] = provider.Name,
            ["providerType"] = ProviderType(provider),
            ["device"] = new Dictionary<string, object>
            {
                ["deviceId"] = device?.DeviceId,
                ["machineName"] = device?.MachineName,
                ["platform"] = device?.Platform
            },
            ["claimsToken"] = claimsToken?.Token
        };
        // Adds the provider's own proof: credentials, signed data, a SAML token or an ID token.
        // Other provider kinds add nothing here.
        switch (provider)
        {
            case CredentialProvider credentialProvider:
                body["username"] = credentialProvider.Credentials?.Username;
                body["password"] = credentialProvider.Credentials?.Password;
                break;
            case IdentityProviders.CertificateProvider certificateProvider:
                body["signedData"] = certificateProvider.SignedData;
                break;
            case SamlProvider samlProvider:
                body["username"] = samlProvider.Username;
                body["samlToken"] = samlProvider.Token;
                break;
            case OidcProvider oidcProvider:
                body["username"] = oidcProvider.Username;
                body["idToken"] = oidcProvider.IdToken;
                break;
        }

        return body;
    }

    private static string ProviderType(IdentityProvider provider)
    {
        // Providers outside the four known kinds are named by their runtime class name.
        return provider switch
        {
            CredentialProvider => "credentials",
            IdentityProviders.CertificateProvider => "certificate",
            SamlProvider => "saml",
            OidcProvider => "oidc",
            _ => provider.GetType().Name
        };
    }

    private static AuthenticationData ToAuthenticationData(AuthenticationResponse response)
    {
        // Sign-in replies must carry a body; a missing one is an error, not an empty result.
        if (response == null)
        {
            throw new InvalidClaimsTokenException("The controller sent no claims token.");
        }

        // Missing lists become empty ones, so callers can iterate without null checks.
        return new AuthenticationData
        {
            ClaimsToken = TokenParser.ParseClaimsToken(response.ClaimsToken),
            OnBoardingCookie = response.OnBoardingCookie,
            PasswordWarning = response.PasswordWarning,
            OnDemandClaims = response.OnDemandClaims ?? [],
            DeviceScriptChecksums = response.DeviceScripts ?? [],
            InactivityTimeoutMinutes = response.InactivityTimeoutMinutes,
            NetworkInactivityTimeoutEnabled = response.NetworkInactivityTimeoutEnabled
        };
    }

    private static ClaimsToken ParseOptionalClaimsToken(string token)
    {
        return string.IsNullOrEmpty(token) ? null : TokenParser.ParseClaimsToken(token);
    }

    private class CertificateResponse
    {
        public string Certificate { get; set; }
    }

    private class ClaimsTokenResponse
    {
        public string ClaimsToken { get; set; }
    }

    private class AuthenticationResponse
    {
        public string ClaimsToken { get; set; }
        public string OnBoardingCookie { get; set; }
        public PasswordWarningContract PasswordWarning { get; set; }
        public List<OnDemandClaimContract> OnDemandClaims { get; set; }
        public List<DeviceScriptChecksumContract> DeviceScripts { get; set; }
        public int InactivityTimeoutMinutes { get; set; }
        public bool NetworkInactivityTimeoutEnabled { get; set; }
    }

    private class ProxyAutoConfigResponse
    {
        public string Url { get; set; }
        public bool Persist { get; set; }
    }

    /// <summary>
    /// RingfenceRules stays a list of plain objects and is passed on without parsing.
    /// </summary>
    private class AuthorizationResponse
    {
        public List<string> EntitlementTokens { get; set; }
        public string ClaimsToken { get; set; }
        public List<object> RingfenceRules { get; set; }
        public ProxyAutoConfigResponse ProxyAutoConfig { get; set; }
        public string TrustedNetworkCheckDnsSuffix { get; set; }
        public ControllerDefinedClientSettings ClientSettings { get; set; }
        public ProfileSettingsContract ProfileSettings { get; set; }
        public string HelpUrl { get; set; }
        public string MessageOfTheDay { get; set; }
        public string ClientUpdateUrl { get; set; }
        public bool ForceClientUpdate { get; set; }
    }
}
