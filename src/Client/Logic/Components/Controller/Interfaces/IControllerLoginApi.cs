/*
 * Declares the controller sign-in steps as one interface: setting up the controller connection,
 * signing in with login data or with an on-boarding OTP, looking up a provider by name, creating
 * an OTP seed and cleaning up.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller.Interfaces;

/// <summary>
/// The sign-in steps against a controller, as the login logic and its handlers use them.
/// </summary>
public interface IControllerLoginApi
{
    bool IsControllerInitialized();

    /// <summary>
    /// Takes the controller address and fingerprints, and hands back the identity provider and a
    /// new certificate with its fingerprint through out parameters.
    /// </summary>
    void InitializeController(ControllerUrl controllerUrl, string caFingerprint,
        string identityProviderName, string nextCaFingerprint, out IdentityProvider identityProvider,
        out string newCertificate, out string newCertificateFingerprint);

    Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages);

    Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled);

    Task<ProviderNameObject> GetProviderDetailsAsync(string providerName);

    IOtpSeed InitializeOnBoardingOtpSeed();

    void CleanUp();
}
