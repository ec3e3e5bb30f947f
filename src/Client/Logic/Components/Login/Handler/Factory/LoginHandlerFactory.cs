/*
 * Picks the login handler for a login attempt. Ordinary logins are handed to the identity provider
 * on the login data, which receives the services held here. Onboarding OTP logins are routed by
 * the runtime type of the onboarding seed. The factory keeps no state beyond the services injected
 * through the constructor and passes them on to each handler it creates.
 */
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login.Handler.Factory;

public class LoginHandlerFactory
{
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private readonly IActionCenter _actionCenter;
    private readonly AppSettings _appSettings;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly ControllerLoginApi _controllerLoginApi;
    /// <summary>
    /// Only the FIDO2 onboarding handler takes this; the other handlers created here don't receive
    /// it.
    /// </summary>
    private readonly Fido2Handler _fido2Handler;

    public LoginHandlerFactory(ProviderHandlerFactory providerHandlerFactory,
        IActionCenter actionCenter,
        AppSettings appSettings,
        ISettingsManager settingsManager,
        ISecureStorage secureStorage,
        ControllerLoginApi controllerLoginApi,
        Fido2Handler fido2Handler)
    {
        _providerHandlerFactory = providerHandlerFactory;
        _actionCenter = actionCenter;
        _appSettings = appSettings;
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _controllerLoginApi = controllerLoginApi;
        _fido2Handler = fido2Handler;
    }

    /// <summary>
    /// The null-forgiving operator only silences the compiler, so a null IdentityProvider throws
    /// NullReferenceException at this call.
    /// </summary>
    public ILoginHandler CreateFromProvider(LoginData loginData)
        => loginData.IdentityProvider!.CreateLoginHandler(_actionCenter, _appSettings, _controllerLoginApi, _providerHandlerFactory, _settingsManager, _secureStorage, loginData);

    /// <summary>
    /// Checks the seed type in order. A PushOtp seed yields the push handler, a FIDO2Otp seed
    /// yields the FIDO2 handler, and any other seed, null included because `is` fails on null,
    /// yields the typed-in OTP handler. Only the FIDO2 path awaits, because creating that handler
    /// resets the Fido2Handler before it is returned.
    /// </summary>
    public async Task<ConnectLoginHandler<OnBoardingOtpAction>> CreateOnBoardingOtpLoginHandlerAsync(LoginData loginData)
    {
        if (loginData.OnBoardingOtpSeed is PushOtp)
        {
            return new OnboardingOtpPushLoginHandler(_actionCenter, _appSettings, _controllerLoginApi, loginData);
        }

        if (loginData.OnBoardingOtpSeed is FIDO2Otp)
        {
            return await OnboardingOtpFido2LoginHandler
                .CreateAsync(_actionCenter, _appSettings, _controllerLoginApi, _fido2Handler, loginData)
                .ConfigureAwait(false);
        }

        return new OnboardingOtpLoginHandler(_actionCenter, _appSettings, _controllerLoginApi, loginData);
    }
}
