using System;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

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
    /// Null when the provider has no username yet.
    /// </summary>
    public static string? DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider,
        DeviceInfo device)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public static string? DistinguishedOnBoardingCookieKey(string caCertificate, string username, DeviceInfo device)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public static string GetOnBoardingPrefix(string caCertificate)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }
}

/// <summary>
/// Names of the VPN certificates in secure storage.
/// </summary>
public static class ControllerCertificate
{
    /// <summary>
    /// One name per controller and user.
    /// </summary>
    public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }
}

/// <summary>
/// The message shown when an OTP is refused.
/// </summary>
public static class ControllerOtp
{
    public static string GetOtpErrorMessage(bool push, bool fido2, bool invalidInput)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }
}
