using System;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Asks whether the session should go back to the preferred profile; true when it does.
/// </summary>
public delegate bool RefreshSelectedProfileDelegate();

/// <summary>
/// Keys of the on-boarding cookies in secure storage. A key starts with a prefix made from the
/// CA certificate, so a CA migration can rename the keys.
/// </summary>
public static class ControllerOnBoarding
{
    /// <summary>
    /// Null when the provider has no username yet (a certificate, or SAML/OIDC before the first
    /// sign-in); the caller then keys the cookie by the username in the claims token.
    /// </summary>
    public static string? DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider,
        DeviceInfo device)
    {
        var username = provider switch
        {
            CredentialProvider credentialProvider => credentialProvider.Credentials?.Username,
            SamlProvider samlProvider => samlProvider.Username,
            OidcProvider oidcProvider => oidcProvider.Username,
            _ => null
        };
        return DistinguishedOnBoardingCookieKey(caCertificate, username, device);
    }

    public static string? DistinguishedOnBoardingCookieKey(string caCertificate, string username, DeviceInfo device)
    {
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(caCertificate))
        {
            return null;
        }

        return GetOnBoardingPrefix(caCertificate) + username.ToLowerInvariant() + "." + device?.DeviceId;
    }

    public static string GetOnBoardingPrefix(string caCertificate)
    {
        return string.IsNullOrEmpty(caCertificate) ? string.Empty : caCertificate.GetSha256ThumbprintLower() + ".";
    }
}

/// <summary>
/// Names of the VPN certificates in secure storage.
/// </summary>
public static class ControllerCertificate
{
    /// <summary>
    /// One name per controller and user: "host:port/distinguished name".
    /// </summary>
    public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
    {
        return $"{controllerUrl.Url.Host}:{controllerUrl.Url.Port}/{distinguishedName}";
    }
}

/// <summary>
/// The message shown when an OTP is refused.
/// </summary>
public static class ControllerOtp
{
    public static string GetOtpErrorMessage(bool push, bool fido2, bool invalidInput)
    {
        if (fido2)
        {
            return DisplayMessages.FIDO2InternalError;
        }

        if (push)
        {
            return invalidInput ? DisplayMessages.OtpPushRejected : DisplayMessages.OtpPushFailed;
        }

        return invalidInput ? DisplayMessages.OtpInvalid : DisplayMessages.OtpFailed;
    }
}
