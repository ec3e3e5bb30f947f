/*
 * Declares the controller calls that UserActionLifeCycleLogic forwards its checks to, filling in
 * its session's identity provider wherever one is asked for: setting up and checking OTP seeds,
 * checking password answers, resetting the connection and looking up other providers.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The controller calls that answer remedies and second factors. Implemented by ControllerApi.
/// </summary>
public interface IRemedyActionHandler
{
    bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed);
    /// <summary>
    /// UserActionLifeCycleLogic treats both a thrown exception and a null seed as a failed setup.
    /// </summary>
    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider);
    Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled);
    Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled);
    bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage);
    void ResetConnection();
    /// <summary>
    /// The result goes to IdentityProvider.CreateDefaultProviderFromContract when a prompt names a
    /// provider other than the session's.
    /// </summary>
    ProviderNameObject FetchIdentityProviderById(Guid id);
}
