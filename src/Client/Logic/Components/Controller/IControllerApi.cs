using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The controller calls that the login API makes. It is also the CA certificate fetcher handed
/// to the certificate provider.
/// </summary>
public interface IControllerApi : ICaCertificateFetcher
{
    bool IsInitialized { get; }

    void Initialize(ControllerUrl controllerUrl, string caCertificate);

    bool MigrateNextCaCertificate();

    ProviderNameObject FetchIdentityProviderByName(string name);

    Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider);

    Task<AuthorizationData> UpdateEntitlementTokensAsync();

    bool UpdateVpnCertificate();

    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider);

    Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider,
        IOtpSeed seed, string otp, Func<bool> isCanceled);

    void CleanUp();
}
