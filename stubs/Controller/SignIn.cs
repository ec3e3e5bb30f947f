// Stand-in controller (not the product's controller): its sign-in answers. First factors
// (password, certificate signature, SAML token, OIDC id token), the second factor on first sign-in
// (TOTP code with its secret, push, RADIUS challenge, FIDO2 with the software authenticator's
// answers), the remedies' checks, and, on a plain-HTTP port of 127.0.0.1, the sign-in pages of
// the SAML and OIDC identity providers behind it.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using QRCoder;

namespace Stubs.Controller;

public sealed partial class ControllerServer
{
    private const int SignInTokenSeconds = 300;
    private const int PushTimeoutSeconds = 30;
    private readonly ConcurrentDictionary<string, DateTimeOffset> _firstFactors = new();
    private readonly ConcurrentDictionary<string, string> _pending = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _pushes = new();
    private readonly ConcurrentDictionary<string, JsonObject> _codes = new();
    private readonly ConcurrentDictionary<string, string> _refreshTokens = new();
    private readonly HashSet<string> _usedSignatures = [];

    /// <summary>The plain-HTTP port of the SAML and OIDC sign-in pages.</summary>
    public int SignInPort { get; private set; }

    private string SignInUrl(string path) => $"http://127.0.0.1:{SignInPort}{path}";

    /// <summary>Approves the push sign-in request waiting for the user (console: "approve USER").</summary>
    public bool ApprovePush(string username) => _pushes.TryGetValue(username.ToLowerInvariant(), out var push) && push.TrySetResult(true);

    /// <summary>Every OIDC refresh token given out stops working (console: "revoke").</summary>
    public void RevokeRefreshTokens() => _refreshTokens.Clear();

    private object ListProvider(IdentityProviderData provider) => new
    {
        name = provider.Name, id = provider.Id, type = provider.Type, certificatePriorities = provider.CertificatePriorities,
        redirectUrl = provider.Type == "saml" ? SignInUrl($"/saml/{provider.Name}") : provider.RedirectUrl,
        authorizationEndpoint = provider.Type == "oidc" ? SignInUrl($"/oidc/{provider.Name}/authorize") : null,
        tokenEndpoint = provider.Type == "oidc" ? SignInUrl($"/oidc/{provider.Name}/token") : null,
        clientId = provider.Type == "oidc" ? "client" : null,
        scope = provider.Type == "oidc" ? "openid profile" : null
    };

    private void MapSignIn()
    {
        _app.MapPost("/api/authentication/otp/initialize", (HttpContext c) => OnBoardingAsync(c, false));
        _app.MapPost("/api/authentication/otp", (HttpContext c) => OnBoardingAsync(c, true));
        _app.MapPost("/api/otp/initialize", (HttpContext c) => WithClaims(c, async claims =>
        {
            var user = FindUser(claims["username"]!.GetValue<string>());
            await Results.Json(user == null ? new JsonObject() : InitializeSeed(user)).ExecuteAsync(c);
        }));
        _app.MapPost("/api/claims-token/otp", (HttpContext c) => WithClaims(c, async claims =>
        {
            var body = await ReadAsync(c);
            var user = FindUser(claims["username"]!.GetValue<string>());
            var error = user == null ? "Unknown user." : await CheckSecondFactorAsync(user, body);
            await (error != null ? Error(c, 401, error, "Otp") : RemedyTokenAsync(c, claims, body));
        }));
        _app.MapPost("/api/claims-token/password", (HttpContext c) => WithClaims(c, async claims =>
        {
            // A password alone is the password of the claims token's user.
            var body = await ReadAsync(c) ?? new JsonObject();
            body["username"] ??= claims["username"]!.GetValue<string>();
            var provider = _data.IdentityProviders.FirstOrDefault(p => p.Id.ToString() == body?["providerId"]?.ToString())
                           ?? _data.IdentityProviders.FirstOrDefault(p => p.Name == claims["provider"]?.GetValue<string>());
            var user = provider == null ? null : CheckFirstFactor(provider, body);
            await (user?.Username != claims["username"]!.GetValue<string>()
                ? Error(c, 401, "The sign-in details are not correct.", "Credentials")
                : RemedyTokenAsync(c, claims, body));
        }));
        _app.MapGet("/saml/{name}", (HttpContext c, string name) => Page(c, name, "saml"));
        _app.MapPost("/saml/{name}", SamlSignInAsync);
        _app.MapGet("/oidc/{name}/authorize", (HttpContext c, string name) => Page(c, name, "oidc"));
        _app.MapPost("/oidc/{name}/authorize", OidcSignInAsync);
        _app.MapPost("/oidc/{name}/token", OidcTokenAsync);
    }

    /// <summary>
    /// The first factor of the sign-in, then the second factor on first sign-in: 412 unless the
    /// request carries this user's and device's on-boarding cookie.
    /// </summary>
    private async Task AuthenticateAsync(HttpContext context)
    {
        var body = await ReadAsync(context);
        var provider = _data.IdentityProviders.FirstOrDefault(p => p.Name == body?["providerName"]?.GetValue<string>());
        if (provider == null)
        {
            await Error(context, 401, "Unknown identity provider.", "Provider");
            return;
        }

        if (provider.Type == "saml" && string.IsNullOrEmpty(body?["samlToken"]?.GetValue<string>()))
        {
            context.Response.Headers.Location = SignInUrl($"/saml/{provider.Name}");
            await Error(context, 303, "Sign in through the browser.");
            return;
        }

        var user = CheckFirstFactor(provider, body);
        if (user == null)
        {
            await Error(context, 401, "The sign-in details are not correct.", "Credentials");
            return;
        }

        var cookie = _authority.Verify(body?["onBoardingCookie"]?.GetValue<string>());
        if (user.SecondFactor != null && (cookie?["onBoarded"]?.GetValue<string>() != user.Username || cookie["deviceId"]?.GetValue<string>() != DeviceId(body)))
        {
            _firstFactors[OnBoardingKey(user, body)] = DateTimeOffset.UtcNow;
            context.Response.StatusCode = 412;
            await context.Response.WriteAsJsonAsync(new
            {
                otpRequired = true, username = user.Username, message = "A second factor is required.",
                otpMessage = user.SecondFactor == "radius" ? "%RADIUS_MESSAGE%" : $"Set up the second factor ({user.SecondFactor}) for {user.Username}."
            });
            return;
        }

        await SignedInAsync(context, user, provider, body?["onBoardingCookie"]?.GetValue<string>());
    }

    private Task SignedInAsync(HttpContext context, UserData user, IdentityProviderData provider, string onBoardingCookie) =>
        Results.Json(new
        {
            claimsToken = MintClaimsToken(user.Username, provider.Name), onBoardingCookie,
            onDemandClaims = _data.OnDemandClaims,
            deviceScripts = _data.DeviceScripts.Select(s => new { name = s.Name, filename = s.Filename, checksumSha256 = s.Checksum() }),
            inactivityTimeoutMinutes = _data.InactivityTimeoutMinutes,
            networkInactivityTimeoutEnabled = _data.NetworkInactivityTimeoutEnabled,
            passwordWarning = user.PasswordExpires is { } expires ? new { message = $"The password of {user.Username} expires on {expires:yyyy-MM-dd}.", expires } : null
        }).ExecuteAsync(context);

    /// <summary>
    /// The on-boarding seed, or the answer to it: the first factor again, and a first sign-in of
    /// this user and device seen at most OnBoardingSeconds ago (else 401 with failureType Login).
    /// </summary>
    private async Task OnBoardingAsync(HttpContext context, bool answer)
    {
        var body = await ReadAsync(context);
        var provider = _data.IdentityProviders.FirstOrDefault(p => p.Name == body?["providerName"]?.GetValue<string>());
        var user = provider == null ? null : CheckFirstFactor(provider, body);
        if (user == null || !_firstFactors.TryGetValue(OnBoardingKey(user, body), out var seen) ||
            DateTimeOffset.UtcNow - seen > TimeSpan.FromSeconds(_data.OnBoardingSeconds))
        {
            await Error(context, 401, "The first sign-in has expired.", "Login");
            return;
        }

        if (!answer)
        {
            await Results.Json(InitializeSeed(user)).ExecuteAsync(context);
            return;
        }

        var error = await CheckSecondFactorAsync(user, body);
        if (error != null)
        {
            await Error(context, 401, error, "Otp");
            return;
        }

        _firstFactors.TryRemove(OnBoardingKey(user, body), out _);
        await SignedInAsync(context, user, provider, _authority.Mint(new JsonObject
        {
            ["onBoarded"] = user.Username, ["deviceId"] = DeviceId(body)
        }, 365 * 24 * 3600));
    }

    /// <summary>
    /// otp: a new secret (with its otpauth link and QR code) until the user has one; radius: a
    /// challenge answered with the TOTP code; push; fido2: a registration until a key is known.
    /// </summary>
    private JsonObject InitializeSeed(UserData user)
    {
        var key = user.Username.ToLowerInvariant();
        switch (user.SecondFactor)
        {
            case "otp" when user.OtpSecret == null:
                var secret = Base32(RandomNumberGenerator.GetBytes(20));
                _pending[key] = secret;
                var url = $"otpauth://totp/Stand-in:{Uri.EscapeDataString(user.Username)}?secret={secret}&issuer=Stand-in";
                return new JsonObject
                {
                    ["type"] = "Secret", ["secret"] = secret, ["otpAuthUrl"] = url, ["inputType"] = "numeric",
                    ["barcode"] = Convert.ToBase64String(new PngByteQRCode(new QRCodeGenerator().CreateQrCode(url, QRCodeGenerator.ECCLevel.M)).GetGraphic(4))
                };
            case "radius":
                var state = Guid.NewGuid().ToString("N");
                _pending[key] = state;
                return new JsonObject
                {
                    ["type"] = "RadiusChallenge", ["responseMessage"] = "Enter the code of your authenticator.",
                    ["state"] = state, ["timeout"] = 10, ["inputType"] = "numeric"
                };
            case "push":
                return new JsonObject { ["type"] = "Push", ["sendPassword"] = false, ["timeout"] = PushTimeoutSeconds };
            case "fido2":
                var challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
                _pending[key] = challenge;
                return new JsonObject { ["type"] = "Fido2", ["challenge"] = challenge, ["isRegistrationFlow"] = user.Fido2PublicKey == null };
            default:
                return new JsonObject { ["type"] = "None", ["inputType"] = "numeric" };
        }
    }

    /// <summary>
    /// Null when the answer is right, else why not.
    /// </summary>
    private async Task<string> CheckSecondFactorAsync(UserData user, JsonObject body)
    {
        var key = user.Username.ToLowerInvariant();
        var otp = body?["otp"]?.GetValue<string>();
        switch (user.SecondFactor)
        {
            case "push":
                var push = _pushes[key] = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                var approved = await Task.WhenAny(push.Task, Task.Delay(TimeSpan.FromSeconds(PushTimeoutSeconds))) == push.Task;
                _pushes.TryRemove(key, out _);
                return approved ? null : "The sign-in request was not approved in time.";
            case "fido2":
                return _pending.TryRemove(key, out var challenge) && CheckFido2(user, challenge, otp) ? null : "The security key's answer is not correct.";
            case "radius":
                if (!_pending.TryRemove(key, out var state) || state != body?["state"]?.GetValue<string>())
                {
                    return "The RADIUS challenge is not known.";
                }

                return Totp(user.OtpSecret, otp) ? null : "The code is not correct.";
            default:
                var pending = _pending.TryGetValue(key, out var secret) && user.OtpSecret == null;
                if (!Totp(pending ? secret : user.OtpSecret, otp))
                {
                    return "The code is not correct.";
                }

                if (pending)
                {
                    user.OtpSecret = secret;
                    _pending.TryRemove(key, out _);
                }

                return null;
        }
    }

    private static bool Totp(string secret, string code)
    {
        if (secret == null || code == null)
        {
            return false;
        }

        var key = FromBase32(secret);
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        for (var offset = -1; offset <= 1; offset++)
        {
            var counter = BitConverter.GetBytes(step + offset);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(counter);
            }

            var hash = HMACSHA1.HashData(key, counter);
            var start = hash[^1] & 0x0f;
            var value = ((hash[start] & 0x7f) << 24 | hash[start + 1] << 16 | hash[start + 2] << 8 | hash[start + 3]) % 1_000_000;
            if (value.ToString("D6") == code)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A registration brings its public key (kept for the user); an assertion is checked with the
    /// kept key. Both sign the challenge.
    /// </summary>
    private static bool CheckFido2(UserData user, string challenge, string answer)
    {
        try
        {
            var result = JsonNode.Parse(answer) as JsonObject;
            var publicKey = result?["publicKey"]?.GetValue<string>() ?? user.Fido2PublicKey;
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            if (!key.VerifyData(Encoding.UTF8.GetBytes(challenge), Convert.FromBase64String(result["signature"]!.GetValue<string>()), HashAlgorithmName.SHA256))
            {
                return false;
            }

            user.Fido2PublicKey = publicKey;
            return true;
        }
        catch (Exception e) when (e is FormatException or CryptographicException or System.Text.Json.JsonException or NullReferenceException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// The user the request's first factor proves, or null.
    /// </summary>
    private UserData CheckFirstFactor(IdentityProviderData provider, JsonObject body)
    {
        string username;
        switch (provider.Type)
        {
            case "credentials":
                username = body?["username"]?.GetValue<string>();
                var user = FindUser(username, provider);
                return user != null && user.Password == body?["password"]?.GetValue<string>() ? user : null;
            case "certificate":
                username = CheckSignedData(provider, body?["signedData"] as JsonObject);
                break;
            default:
                var token = _authority.Verify(body?[provider.Type == "saml" ? "samlToken" : "idToken"]?.GetValue<string>());
                username = token?["signIn"]?.GetValue<string>() == provider.Name ? token["username"]?.GetValue<string>() : null;
                break;
        }

        return FindUser(username, provider);
    }

    /// <summary>
    /// The certificate's common name when the signature over "provider|time|nonce" verifies with
    /// it, the certificate is valid now, the time is within five minutes and the text is new.
    /// </summary>
    private string CheckSignedData(IdentityProviderData provider, JsonObject signedData)
    {
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signedData!["certificate"]!.GetValue<string>()));
            var data = signedData["data"]!.GetValue<string>();
            var bytes = Encoding.UTF8.GetBytes(data);
            var signature = Convert.FromBase64String(signedData["signature"]!.GetValue<string>());
            using var rsa = certificate.GetRSAPublicKey();
            using var ecdsa = rsa == null ? certificate.GetECDsaPublicKey() : null;
            var parts = data.Split('|');
            var verified = rsa?.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                           ?? ecdsa?.VerifyData(bytes, signature, HashAlgorithmName.SHA256) ?? false;
            var fresh = parts.Length == 3 && parts[0] == provider.Name &&
                        (DateTimeOffset.UtcNow - DateTimeOffset.Parse(parts[1])).Duration() < TimeSpan.FromMinutes(5);
            var now = DateTime.Now;
            lock (_usedSignatures)
            {
                return verified && fresh && certificate.NotBefore <= now && now <= certificate.NotAfter && _usedSignatures.Add(data)
                    ? certificate.GetNameInfo(X509NameType.SimpleName, false)
                    : null;
            }
        }
        catch (Exception e) when (e is FormatException or CryptographicException or NullReferenceException or InvalidOperationException)
        {
            return null;
        }
    }

    private UserData FindUser(string username, IdentityProviderData provider = null) =>
        _data.Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase) &&
                                        (provider == null || u.Provider == provider.Name));

    private static string DeviceId(JsonObject body) => body?["device"]?["deviceId"]?.GetValue<string>() ?? "";

    private static string OnBoardingKey(UserData user, JsonObject body) => user.Username.ToLowerInvariant() + "|" + DeviceId(body);

    /// <summary>
    /// The claims token again, with the remedy's claim added.
    /// </summary>
    private async Task RemedyTokenAsync(HttpContext context, JsonObject claims, JsonObject body)
    {
        var payload = new JsonObject();
        foreach (var (name, value) in claims.Where(claim => claim.Key is not ("jti" or "iat" or "exp")))
        {
            payload[name] = value?.DeepClone();
        }

        var remedies = payload["remedyClaims"] as JsonArray ?? [];
        remedies.Add(body?["claimSuffix"]?.GetValue<string>());
        payload["remedyClaims"] = remedies;
        await Results.Json(new { claimsToken = _authority.Mint(payload, _data.TokenLifetimeSeconds) }).ExecuteAsync(context);
    }

    /// <summary>
    /// The sign-in page of a SAML or OIDC provider: a username and password form that keeps the
    /// query (callback and state, or the OIDC request) in hidden fields.
    /// </summary>
    private static Task Page(HttpContext context, string name, string kind)
    {
        var hidden = string.Concat(context.Request.Query.Select(field =>
            $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(field.Key)}\" value=\"{WebUtility.HtmlEncode(field.Value.ToString())}\">"));
        var action = kind == "saml" ? $"/saml/{name}" : $"/oidc/{name}/authorize";
        return Results.Content($"<html><body><h1>Sign in to {WebUtility.HtmlEncode(name)}</h1><form method=\"post\" action=\"{action}\">{hidden}" +
                               "<input name=\"username\"><input name=\"password\" type=\"password\"><button>Sign in</button></form></body></html>",
            "text/html").ExecuteAsync(context);
    }

    private UserData CheckPage(string name, string type, IFormCollection form, out IdentityProviderData provider)
    {
        provider = _data.IdentityProviders.FirstOrDefault(p => p.Name == name && p.Type == type);
        var user = provider == null ? null : FindUser(form["username"], provider);
        return user != null && user.Password == form["password"] ? user : null;
    }

    private static bool IsLoopback(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "http" && uri.Host == "127.0.0.1";

    /// <summary>
    /// The SAML answer: a page whose form posts the token and the state to the client's callback.
    /// </summary>
    private async Task SamlSignInAsync(HttpContext context, string name)
    {
        var form = await context.Request.ReadFormAsync();
        var user = CheckPage(name, "saml", form, out var provider);
        if (user == null || !IsLoopback(form["callback"]))
        {
            await Error(context, 401, "The username or password is not correct.");
            return;
        }

        var token = _authority.Mint(new JsonObject { ["signIn"] = provider.Name, ["username"] = user.Username }, SignInTokenSeconds);
        await Results.Content($"<html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"{WebUtility.HtmlEncode(form["callback"])}\">" +
                              $"<input type=\"hidden\" name=\"token\" value=\"{token}\"><input type=\"hidden\" name=\"state\" value=\"{WebUtility.HtmlEncode(form["state"])}\">" +
                              "</form></body></html>", "text/html").ExecuteAsync(context);
    }

    /// <summary>
    /// The OIDC authorization: a code for the client's loopback redirect (302).
    /// </summary>
    private async Task OidcSignInAsync(HttpContext context, string name)
    {
        var form = await context.Request.ReadFormAsync();
        var user = CheckPage(name, "oidc", form, out var provider);
        if (user == null || !IsLoopback(form["redirect_uri"]) || form["code_challenge_method"] != "S256")
        {
            await Error(context, 401, "The username or password is not correct.");
            return;
        }

        var code = Guid.NewGuid().ToString("N");
        _codes[code] = new JsonObject
        {
            ["username"] = user.Username, ["provider"] = provider.Name, ["redirectUri"] = form["redirect_uri"].ToString(),
            ["challenge"] = form["code_challenge"].ToString()
        };
        context.Response.Redirect($"{form["redirect_uri"]}?code={code}&state={Uri.EscapeDataString(form["state"])}");
    }

    /// <summary>
    /// The token endpoint: a code with its PKCE verifier, or a refresh token still given out,
    /// buys an id token (and a refresh token); anything else is 400 invalid_grant.
    /// </summary>
    private async Task OidcTokenAsync(HttpContext context, string name)
    {
        var form = await context.Request.ReadFormAsync();
        string username = null;
        if (form["grant_type"] == "authorization_code" && _codes.TryRemove(form["code"].ToString(), out var code) &&
            code["provider"]!.GetValue<string>() == name && code["redirectUri"]!.GetValue<string>() == form["redirect_uri"] &&
            code["challenge"]!.GetValue<string>() == Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))))
        {
            username = code["username"]!.GetValue<string>();
        }
        else if (form["grant_type"] == "refresh_token" && _refreshTokens.TryGetValue(form["refresh_token"].ToString(), out var owner) &&
                 owner.StartsWith(name + "|", StringComparison.Ordinal))
        {
            username = owner[(name.Length + 1)..];
        }

        if (username == null)
        {
            context.Response.StatusCode = 400;
            await context.Response.WriteAsJsonAsync(new { error = "invalid_grant" });
            return;
        }

        var refreshToken = form["grant_type"] == "refresh_token" ? form["refresh_token"].ToString() : Guid.NewGuid().ToString("N");
        _refreshTokens[refreshToken] = name + "|" + username;
        await Results.Json(new Dictionary<string, object>
        {
            ["id_token"] = _authority.Mint(new JsonObject { ["signIn"] = name, ["username"] = username, ["sub"] = username, ["preferred_username"] = username }, SignInTokenSeconds),
            ["refresh_token"] = refreshToken, ["token_type"] = "Bearer", ["expires_in"] = SignInTokenSeconds
        }).ExecuteAsync(context);
    }

    private static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    private static string Base32(byte[] bytes)
    {
        var text = new StringBuilder();
        for (var bit = 0; bit < bytes.Length * 8; bit += 5)
        {
            var value = 0;
            for (var i = 0; i < 5; i++)
            {
                var b = bit + i;
                value = value << 1 | (b < bytes.Length * 8 ? bytes[b / 8] >> (7 - b % 8) & 1 : 0);
            }

            text.Append(Base32Alphabet[value]);
        }

        return text.ToString();
    }

    private static byte[] FromBase32(string text)
    {
        var bytes = new byte[text.Length * 5 / 8];
        for (var bit = 0; bit < bytes.Length * 8; bit++)
        {
            if ((Base32Alphabet.IndexOf(char.ToUpperInvariant(text[bit / 5])) >> (4 - bit % 5) & 1) == 1)
            {
                bytes[bit / 8] |= (byte)(1 << (7 - bit % 8));
            }
        }

        return bytes;
    }
}
