/*
 * Gathers the texts shown to the user as English strings. DisplayMessages returns fixed texts from
 * expression-bodied static properties. AuthenticationDisplayMessages lets a sign-in method replace
 * its failure text by overriding a virtual property, as the certificate subclass does. I18NHelper
 * looks texts up by key in a fixed table, and separately records the chosen locale and announces
 * it. The lookup never reads the locale, so setting it changes no text that is returned.
 */
using System.Collections.Generic;

namespace Shared.Client.Resources;

/// <summary>
/// The messages shown to the user, in plain English.
/// </summary>
public static class DisplayMessages
{
    public static string ApiIncompatibleError => "This client version is not compatible with the controller. Please update the client.";
    /// <summary>
    /// Worded the same as the certificate override of AuthenticationFailed, but the two are
    /// separate literals, so changing one leaves the other as it is.
    /// </summary>
    public static string CertificateFailed => "Authentication with the certificate failed.";
    public static string CertificateLibraryError => "The certificate library could not be loaded.";
    public static string CertificateNotSupported => "Certificate sign-in is not supported on this device.";
    public static string ControllerConnectionError => "Could not connect to the controller.";
    public static string CouldNotEstablishConnection => "Could not establish a connection. Please check your network.";
    public static string DefaultOnBoardingOtpMessage => "Please enter the one-time password from your authenticator app.";
    public static string DefaultOnBoardingOtpPushMessage => "Please approve the sign-in request on your device.";
    public static string FIDO2InternalError => "The security key could not be used.";
    public static string FIDO2UnsupportedPlatform => "Security keys are not supported on this device.";
    public static string InternalError => "An internal error occurred. Please try again.";
    public static string InvalidCertificateError => "The controller's certificate is not valid.";
    public static string InvalidCertificatePinError => "The PIN is not correct.";
    public static string InvalidClaimsToken => "The controller sent an invalid token.";
    public static string InvalidConfigurationUpdate => "The profile configuration sent by the controller is not valid.";
    /// <summary>
    /// Repeats InvalidConfigurationUpdate and adds the administrator hint as its own literal, so an
    /// edit to one text does not reach the other.
    /// </summary>
    public static string InvalidConfigurationUpdateContactAdmin => "The profile configuration sent by the controller is not valid. Please contact your administrator.";
    public static string InvalidControllerUrl => "The controller URL is not valid.";
    public static string InvalidIdentityProvider => "The identity provider was not found on the controller.";
    public static string InvalidPassword => "The password is not correct.";
    public static string LicenseError => "The license limit has been reached. Please contact your administrator.";
    public static string LoginFailed => "Sign-in failed.";
    public static string LoginValidationFailed => "The profile link is not valid.";
    public static string NoEntitlementToken => "You are not entitled to any site.";
    public static string NotAController => "The address does not belong to a controller.";
    public static string OtpFailed => "The one-time password could not be checked. Please try again.";
    public static string OtpInvalid => "The one-time password is not correct.";
    public static string OtpPushFailed => "The sign-in request could not be sent to your device. Please try again.";
    public static string OtpPushRejected => "The sign-in request was rejected or has expired.";
    public static string OnBoardingFailedError => "Setting up the second factor failed.";
    public static string OnBoardingLoginFailed => "The sign-in has expired. Please sign in again.";
    public static string PleaseContactYourAdministrator => "Please contact your administrator.";
    public static string ProfilesControlledByAdmin => "Profiles for this controller are managed by your administrator.";
    public static string RadiusReEnter => "Please enter the new code.";
    public static string SamlFailed => "Single sign-on failed.";
    public static string SignInAgain => "Your sign-in has expired. Please sign in again.";
    public static string SignInCompleted => "The sign-in is complete. You can close this window.";
    public static string UnsupportedUrl => "The profile link is not supported.";
}

/// <summary>
/// The messages of a sign-in; a sign-in method may word them its own way.
/// </summary>
public class AuthenticationDisplayMessages
{
    /// <summary>
    /// Callers that hold the base type still get the subclass text through virtual dispatch, so a
    /// certificate sign-in shows its own wording without the caller knowing the method.
    /// </summary>
    public virtual string AuthenticationFailed => "Authentication failed. Please check your sign-in details.";
}

/// <summary>
/// The messages of a sign-in with a certificate.
/// </summary>
public class CertificateAuthenticationDisplayMessages : AuthenticationDisplayMessages
{
    public override string AuthenticationFailed => "Authentication with the certificate failed.";
}

/// <summary>
/// Looks up texts by key. The texts are kept in English only, so every locale gets them; an
/// unknown key is given back as it is.
/// </summary>
public static class I18NHelper
{
    /// <summary>
    /// Holds a single key and is written only by its initializer, so every other key falls through
    /// to the key itself in Localize.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["Warning.SignOutAfterIdle"] = "You have been signed out because the device was idle."
    };

    /// <summary>
    /// Starts as "en" and, with a private setter, changes only through SetLanguageFromLocale.
    /// </summary>
    public static string Locale { get; private set; } = "en";

    /// <summary>
    /// Raised with the new locale, for a host that keeps it across a restart.
    /// </summary>
    public static event Action<string> OnLocaleChanged;

    public static string Localize(string key)
    {
        // For example, "Warning.SignOutAfterIdle" gives the idle sign-out text, while
        // "Warning.Other" comes back as "Warning.Other", so a missing text shows its key instead
        // of failing. A null key makes TryGetValue throw ArgumentNullException.
        return Texts.TryGetValue(key, out var text) ? text : key;
    }

    public static void SetLanguageFromLocale(string locale)
    {
        // A null or empty locale falls back to "en". Any other value is kept as given, even one
        // with no texts: "de" stays "de".
        Locale = string.IsNullOrEmpty(locale) ? "en" : locale;
        // Raised on every call, even when the locale stays the same, and with the normalized
        // value, so a handler gets "en" instead of an empty string.
        OnLocaleChanged?.Invoke(Locale);
    }
}
