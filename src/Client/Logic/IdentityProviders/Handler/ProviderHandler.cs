using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Communication.Rest.Server.Factory;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Utility.Json;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Gets a new token of an identity provider: builds the prompts for a renewal or a remedy, or
/// runs the browser flow of SAML and OIDC.
/// </summary>
public class ProviderHandler
{
    public const string RenewActionId = "renew-token";

    public ProviderHandler(IdentityProvider provider)
    {
        Provider = provider;
    }

    public IdentityProvider Provider { get; }

    /// <summary>
    /// Starts getting a new token; onDone runs when it is there. True means the token was had at once.
    /// Only the browser providers get a token this way.
    /// </summary>
    public virtual Task<bool> RenewTokenAsync(Func<Task> onDone, Guid? liveAppInstance = null, bool switchUser = false,
        bool autoLogin = false)
    {
        throw new InvalidOperationException($"The identity provider '{Provider.Name}' has no token to get in the browser.");
    }

    public virtual RenewUserAction CreateRenewAction()
    {
        return Provider switch
        {
            CredentialProvider => new RenewCredentialsAction(RenewActionId, DisplayMessages.SignInAgain),
            CertificateProvider => new RenewCertificatePinAction(RenewActionId, DisplayMessages.SignInAgain),
            SamlProvider => new RenewSamlTokenAction(RenewActionId, DisplayMessages.SignInAgain),
            _ => new RenewOidcTokenAction(RenewActionId, DisplayMessages.SignInAgain)
        };
    }

    /// <summary>
    /// The prompt of an enter-password remedy: a password, the browser, or the certificate (with
    /// its PIN when one is needed and none is kept).
    /// </summary>
    public virtual IUserAction CreateEnterPasswordAction(string actionIdentifier, string message,
        RemedyProperties remedyProperties, string groupId)
    {
        switch (Provider)
        {
            case CredentialProvider:
                return new EnterPasswordCredentialsAction(actionIdentifier, message, remedyProperties, groupId);
            case CertificateProvider certificateProvider:
                var cachedPin = certificateProvider.SecureCertificate?.FetchCertificatePin();
                if (cachedPin != null || !certificateProvider.GetSmartCardProperties().PinRequired)
                {
                    return new EnterPasswordCertificateAction(actionIdentifier, message, remedyProperties, groupId,
                        () => Sign(certificateProvider, certificateProvider.SecureCertificate?.FetchCertificatePin()));
                }

                return new EnterPasswordCertificatePinAction(actionIdentifier, message, remedyProperties, groupId,
                    pin => Sign(certificateProvider, pin.ToSecureString()));
            default:
                return new EnterPasswordExternalAction(actionIdentifier, message, remedyProperties, groupId, Provider.Name);
        }
    }

    private static SignedData Sign(CertificateProvider provider, System.Security.SecureString pin)
    {
        provider.CreateSignedData(pin);
        return provider.SignedData;
    }

    public virtual void CleanUp()
    {
    }
}

/// <summary>
/// The browser providers' part: the local callback of the sign-in that is running.
/// </summary>
public abstract class BrowserProviderHandler(IdentityProvider provider, ExternalAuthenticationHandler externalAuthenticationHandler)
    : ProviderHandler(provider)
{
    protected readonly ExternalAuthenticationHandler ExternalAuthentication = externalAuthenticationHandler;
    protected ExternalAuthenticationHandler.Callback Callback;

    /// <summary>
    /// Opens the sign-in page again for a browser flow that is already running.
    /// </summary>
    protected void OpenAgain(Guid? liveAppInstance)
    {
        if (Callback == null)
        {
            throw new ErrorMessageException(DisplayMessages.SamlFailed);
        }

        ExternalAuthentication.OpenLink(Callback.Link, liveAppInstance);
    }

    public override void CleanUp()
    {
        Callback?.Dispose();
        Callback = null;
    }
}

/// <summary>
/// Gets a SAML token through the browser: the sign-in page posts it back to a local callback.
/// </summary>
public class SamlHandler : BrowserProviderHandler, IAutoAuth
{
    private readonly AppSettings _appSettings;
    private readonly bool _autoAuth;

    public SamlHandler(SamlProvider provider, ExternalAuthenticationHandler externalAuthenticationHandler,
        AppSettings appSettings, bool autoAuth) : base(provider, externalAuthenticationHandler)
    {
        _appSettings = appSettings;
        _autoAuth = autoAuth;
    }

    public bool AutoAuth => _autoAuth && _appSettings.AutoSaml;

    public override Task<bool> RenewTokenAsync(Func<Task> onDone, Guid? liveAppInstance = null, bool switchUser = false,
        bool autoLogin = false)
    {
        var provider = (SamlProvider)Provider;
        if (string.IsNullOrEmpty(provider.RedirectUrl))
        {
            throw new ErrorMessageException(DisplayMessages.SamlFailed);
        }

        CleanUp();
        Callback = ExternalAuthentication.StartCallback(form =>
        {
            form.TryGetValue("token", out var token);
            provider.Token = string.IsNullOrEmpty(token) ? null : token;
            provider.Username = ReadUsername(token) ?? provider.Username;
            return onDone();
        });
        Callback.Link = ExternalAuthenticationHandler.AddQuery(provider.RedirectUrl,
            ("callback", Callback.Url), ("state", Callback.State));
        ExternalAuthentication.OpenLink(Callback.Link, liveAppInstance);
        return Task.FromResult(false);
    }

    /// <summary>
    /// Opens the sign-in page again for a browser flow that is already running.
    /// </summary>
    public void Retry(SamlProvider provider, Guid? liveAppInstance) => OpenAgain(liveAppInstance);

    /// <summary>
    /// The token's payload (its second part) is base64url JSON naming the user; null when it cannot be read.
    /// </summary>
    private static string ReadUsername(string token)
    {
        return ExternalAuthenticationHandler.ReadClaim(token, 1, "username");
    }
}

/// <summary>
/// Gets OIDC tokens through the browser and a local callback (code flow with PKCE), or at once
/// with the kept refresh token. The refresh token is stored by provider name.
/// </summary>
public class OidcHandler : BrowserProviderHandler, IAutoAuth
{
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly ISecureStorage _secureStorage;
    private readonly AppSettings _appSettings;
    private readonly bool _autoAuth;

    public OidcHandler(OidcProvider provider, ExternalAuthenticationHandler externalAuthenticationHandler,
        ISecureStorage secureStorage, AppSettings appSettings, bool autoAuth) : base(provider, externalAuthenticationHandler)
    {
        _secureStorage = secureStorage;
        _appSettings = appSettings;
        _autoAuth = autoAuth;
    }

    private OidcProvider OidcProvider => (OidcProvider)Provider;

    public bool AutoAuth => _autoAuth && (!string.IsNullOrEmpty(OidcProvider.RefreshToken) || _appSettings.AutoSaml);

    public override async Task<bool> RenewTokenAsync(Func<Task> onDone, Guid? liveAppInstance = null,
        bool switchUser = false, bool autoLogin = false)
    {
        var provider = OidcProvider;
        if (string.IsNullOrEmpty(provider.AuthorizationEndpoint) || string.IsNullOrEmpty(provider.TokenEndpoint))
        {
            throw new ErrorMessageException(DisplayMessages.SamlFailed);
        }

        if (!switchUser && !string.IsNullOrEmpty(provider.RefreshToken))
        {
            if (await RedeemAsync(("grant_type", "refresh_token"), ("refresh_token", provider.RefreshToken))
                    .ConfigureAwait(false))
            {
                return true;
            }

            Log.Info($"The refresh token of '{provider.Name}' no longer works; signing in in the browser.");
            provider.RefreshToken = null;
            _secureStorage.RemoveOidcRefreshToken(provider.Name);
        }

        CleanUp();
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        ExternalAuthenticationHandler.Callback callback = null;
        callback = ExternalAuthentication.StartCallback(async form =>
        {
            if (form.TryGetValue("code", out var code) && !string.IsNullOrEmpty(code))
            {
                await RedeemAsync(("grant_type", "authorization_code"), ("code", code),
                    ("redirect_uri", callback.Url), ("code_verifier", verifier)).ConfigureAwait(false);
            }

            await onDone().ConfigureAwait(false);
        });
        Callback = callback;
        var query = new List<(string, string)>
        {
            ("response_type", "code"), ("client_id", provider.ClientId), ("redirect_uri", callback.Url),
            ("scope", provider.Scope), ("state", callback.State), ("code_challenge", challenge),
            ("code_challenge_method", "S256")
        };
        if (switchUser)
        {
            query.Add(("prompt", "login"));
        }

        callback.Link = ExternalAuthenticationHandler.AddQuery(provider.AuthorizationEndpoint, query.ToArray());
        ExternalAuthentication.OpenLink(callback.Link, liveAppInstance);
        return false;
    }

    /// <summary>
    /// Opens the sign-in page again for a browser flow that is already running.
    /// </summary>
    public void Retry(bool switchUser, Guid? liveAppInstance) => OpenAgain(liveAppInstance);

    /// <summary>
    /// Asks the token endpoint for tokens; on success keeps the id token, the refresh token and
    /// the username, and stores the refresh token. False when the endpoint refuses.
    /// </summary>
    private async Task<bool> RedeemAsync(params (string Key, string Value)[] fields)
    {
        var provider = OidcProvider;
        var form = new List<KeyValuePair<string, string>>(
            Array.ConvertAll(fields, field => new KeyValuePair<string, string>(field.Key, field.Value)))
        {
            new("client_id", provider.ClientId)
        };
        HttpResponseMessage response;
        try
        {
            response = await HttpClient.PostAsync(provider.TokenEndpoint, new FormUrlEncodedContent(form))
                .ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new IOErrorMessageException(e.Message);
        }

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warn($"The token endpoint of '{provider.Name}' refused: ({(int)response.StatusCode}) {body}");
                return false;
            }

            using var json = JsonDocument.Parse(body);
            provider.IdToken = json.RootElement.TryGetProperty("id_token", out var idToken) ? idToken.GetString() : null;
            if (json.RootElement.TryGetProperty("refresh_token", out var refreshToken))
            {
                provider.RefreshToken = refreshToken.GetString();
            }

            provider.Username = ExternalAuthenticationHandler.ReadClaim(provider.IdToken, 1, "preferred_username")
                                ?? ExternalAuthenticationHandler.ReadClaim(provider.IdToken, 1, "sub")
                                ?? provider.Username;
            if (!string.IsNullOrEmpty(provider.RefreshToken))
            {
                _secureStorage.StoreOidcRefreshToken(provider.Name, Serializer.ToJson(new OidcRefreshToken
                {
                    Username = provider.Username,
                    RefreshToken = provider.RefreshToken
                }));
            }

            return provider.HasTokens;
        }
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>
/// Makes the provider handler that fits an identity provider. With autoAuth the browser
/// providers may renew a token without the user pressing anything.
/// </summary>
public class ProviderHandlerFactory
{
    private readonly ISecureStorage _secureStorage;
    private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;
    private readonly AppSettings _appSettings;
    private readonly ISettingsManager _settingsManager;

    public ProviderHandlerFactory(ISecureStorage secureStorage, ExternalAuthenticationHandler externalAuthenticationHandler,
        AppSettings appSettings, ISettingsManager settingsManager)
    {
        _secureStorage = secureStorage;
        _externalAuthenticationHandler = externalAuthenticationHandler;
        _appSettings = appSettings;
        _settingsManager = settingsManager;
    }

    public ProviderHandler CreateProviderHandler(IdentityProvider provider, bool autoAuth = true)
    {
        return provider switch
        {
            SamlProvider samlProvider => new SamlHandler(samlProvider, _externalAuthenticationHandler, _appSettings, autoAuth),
            OidcProvider oidcProvider => new OidcHandler(oidcProvider, _externalAuthenticationHandler, _secureStorage,
                _appSettings, autoAuth),
            _ => new ProviderHandler(provider)
        };
    }
}

/// <summary>
/// Opens sign-in links in the user's browser through the UI and takes the answers back on a
/// local callback server (http://127.0.0.1:&lt;free port&gt;/callback, a form post or a GET with
/// a query). An answer whose state differs from the link's is refused.
/// </summary>
public class ExternalAuthenticationHandler
{
    public StatusProvider StatusProvider { get; set; }

    /// <summary>
    /// Sends the link to the UI as samlLink; without a session nothing can show it.
    /// </summary>
    public void OpenLink(string url, Guid? liveAppInstance)
    {
        var actionCenter = StatusProvider?.ActionCenter ?? throw new ErrorMessageException(DisplayMessages.SamlFailed);
        Log.Info("Opening the sign-in page in the browser.");
        actionCenter.SendSamlLink(url, liveAppInstance);
    }

    /// <summary>
    /// Starts a callback server; onAnswer gets the answer's fields once, after the page is answered.
    /// </summary>
    public Callback StartCallback(Func<Dictionary<string, string>, Task> onAnswer)
    {
        return new Callback(onAnswer);
    }

    public static string AddQuery(string url, params (string Key, string Value)[] fields)
    {
        var query = string.Join("&", Array.ConvertAll(fields,
            field => $"{Uri.EscapeDataString(field.Key)}={Uri.EscapeDataString(field.Value ?? string.Empty)}"));
        return url + (url.Contains('?') ? "&" : "?") + query;
    }

    /// <summary>
    /// A claim of a dot-separated token whose part is base64url JSON; null when it cannot be read.
    /// </summary>
    public static string ReadClaim(string token, int part, string claim)
    {
        try
        {
            var text = token?.Split('.')[part].Replace('-', '+').Replace('_', '/');
            if (text == null)
            {
                return null;
            }

            text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
            using var json = JsonDocument.Parse(Convert.FromBase64String(text));
            return json.RootElement.TryGetProperty(claim, out var value) ? value.GetString() : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or IndexOutOfRangeException or InvalidOperationException)
        {
            return null;
        }
    }

    public static Dictionary<string, string> ParseForm(string text)
    {
        var fields = new Dictionary<string, string>();
        foreach (var pair in (text ?? string.Empty).Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            fields[Uri.UnescapeDataString(parts[0].Replace('+', ' '))] =
                parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : string.Empty;
        }

        return fields;
    }

    public class Callback : IRestServerService, IDisposable
    {
        private readonly Func<Dictionary<string, string>, Task> _onAnswer;
        private readonly HttpServer _server;
        private bool _answered;

        public Callback(Func<Dictionary<string, string>, Task> onAnswer)
        {
            _onAnswer = onAnswer;
            State = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            _server = RestServerFactory.CreateWwwFormRestServer(0, this, false);
            _server.Start();
            Url = $"http://127.0.0.1:{_server.Port}/callback";
        }

        public string Url { get; }

        public string State { get; }

        /// <summary>
        /// The sign-in link that leads back here.
        /// </summary>
        public string Link { get; set; }

        public bool PathIsAllowed(HttpUri path) => path.Uri == "/callback";

        public Task<object> Execute(string restMethod, HttpRequest request)
        {
            var fields = ParseForm(request.Method == HttpMethod.Post ? request.Body : request.Path.Query?.TrimStart('?'));
            if (!fields.TryGetValue("state", out var state) || state != State)
            {
                return Task.FromResult<object>(Page(400, "The sign-in answer does not belong to this sign-in."));
            }

            lock (this)
            {
                if (_answered)
                {
                    return Task.FromResult<object>(Page(200, DisplayMessages.SignInCompleted));
                }

                _answered = true;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await _onAnswer(fields).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.Error($"Handling the sign-in answer failed: {e}");
                }
            });
            return Task.FromResult<object>(Page(200, DisplayMessages.SignInCompleted));
        }

        private static HttpResponse Page(int code, string text)
        {
            var headers = new HttpHeaderDictionary();
            headers.Add("Content-Type", "text/html; charset=utf-8");
            return new HttpResponse(headers, new HttpResponseCode(code), code == 200 ? "OK" : "Bad Request",
                $"<html><body><p>{System.Net.WebUtility.HtmlEncode(text)}</p></body></html>", "HTTP/1.1");
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }
}
