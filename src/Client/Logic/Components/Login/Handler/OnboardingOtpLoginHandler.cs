/*
 * Handles onboarding with a one-time code the user types. The action is filled with the onboarding
 * message, the username and seed-specific data, and each input sends the code to the login API.
 * Success finishes to LoggingIn. Failures either keep the user on the form with error messages or
 * finish back to login, depending on the exception type. A RADIUS reinitialize request replaces
 * the onboarding seed on LoginData before asking for the code again.
 */
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Http.Exceptions;
using Shared.Debug;
using ErrorMessage = Shared.Client.Logic.Components.Ui.Types.ErrorMessage;

namespace Shared.Client.Logic.Components.Login.Handler;

public class OnboardingOtpLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
{
    public OnboardingOtpLoginHandler(IActionCenter actionCenter,
        AppSettings appSettings,
        ControllerLoginApi controllerLoginApi,
        LoginData loginData)
        : base(actionCenter, appSettings, controllerLoginApi, loginData)
    {
    }

    protected override bool CanAutoLogin(bool allowAutoLogin) => false;

    /// <summary>
    /// Only the extra message is cleared; ErrorMessage is overwritten in the catch blocks of
    /// HandleInputAsync.
    /// </summary>
    protected override void RemoveErrorMessages(OnBoardingOtpAction action)
        => action.ExtraErrorMessage = null;

    protected override Task HandleCancelAsync(OnBoardingOtpAction action)
        => FinishAsync(LoginState.Login);

    protected override Task DefaultActionDataAsync(OnBoardingOtpAction action)
    {
        var message = DisplayMessages.DefaultOnBoardingOtpMessage;
        // A custom message has its RADIUS placeholder replaced using the current seed. A null or
        // empty custom message keeps the default text.
        if (!string.IsNullOrEmpty(LoginData.OnBoardingOtpMessage))
        {
            message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(LoginData.OnBoardingOtpMessage, LoginData.OnBoardingOtpSeed);
        }

        action.Message = message;
        action.Username = LoginData.OnBoardingUsername;
        // The seed adds its own fields to the action; with no seed this step is skipped.
        LoginData.OnBoardingOtpSeed?.DefaultActionData(action);
        return Task.CompletedTask;
    }

    protected override async Task HandleInputAsync(OnBoardingOtpAction action)
    {
        // A null OTP becomes an empty string, so the login call always receives a string.
        action.Otp ??= ""; // Required
        try
        {
            // The cancel callback always returns false, so this call is never reported as
            // canceled.
            await LoginApi.LoginWithOnBoardingOtpAsync(LoginData, action.Otp, () => false);

            // This inner catch handles FinishAsync's own ErrorMessageException and returns to
            // login. Without it, the outer catch would keep the user on the OTP form.
            try
            {
                await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
            }
            catch (ErrorMessageException e)
            {
                await GoBackToLoginAsync(e.ErrorMessage).ConfigureAwait(false);
            }
        }
        catch (CollectiveFailoverPendingException)
        {
            // A failover is only logged; the handler neither finishes nor asks for input.
            Log.Info("Onboarding OTP login aborted due to collective failover during login finalization.");
        }
        catch (ErrorMessageException e)
        {
            // Recoverable errors keep the user on the form with both messages so they can try
            // again.
            action.ErrorMessage = e.ErrorMessage;
            action.ExtraErrorMessage = e.ExtraErrorMessage;
            await RequestNewInputAsync(action, autoLogin: false).ConfigureAwait(false);
        }
        catch (OnBoardingLoginException)
        {
            await GoBackToLoginAsync(new ErrorMessage(DisplayMessages.OnBoardingLoginFailed)).ConfigureAwait(false);
        }
        catch (HttpPreconditionFailedException)
        {
            await GoBackToLoginAsync(new ErrorMessage(DisplayMessages.OnBoardingFailedError)).ConfigureAwait(false);
        }
        catch (RadiusReinitializeException e)
        {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.RadiusReEnter);
            action.ExtraErrorMessage = new ErrorMessage(e.ExtraMessage);
            try
            {
                // If creating a new seed fails, the previous seed stays on LoginData and the user
                // is still asked to re-enter the code.
                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
            }
            catch (ErrorMessageException)
            {
                // left empty intentionally
            }
            await RequestNewInputAsync(action, autoLogin: false).ConfigureAwait(false);
        }
        catch (NoEntitlementException)
        {
            await GoBackToLoginAsync(new ErrorMessage(DisplayMessages.NoEntitlementToken)).ConfigureAwait(false);
        }
    }

    private Task GoBackToLoginAsync(ErrorMessage error)
        => FinishAsync(new LoginHandlerResult(LoginState.Login, error));
}
