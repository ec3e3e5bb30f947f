/*
 * Handles onboarding confirmed by push. Building the default action starts a background task that
 * sends the "push" login request, and each input checks that task. Until the task has a result,
 * inputs only hand the action back to the UI. Once the task ends without being canceled, it sets
 * HasResult and requests processing. The next input then awaits the task and maps the outcome to
 * LoggingIn, an error on the form, or a return to login. Cancelling sets the task's Canceled flag,
 * which the login call receives through its cancel callback.
 */
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Login.Tasks;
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

public class OnboardingOtpPushLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
{
    /// <summary>
    /// Current push round, or null when none runs. It is set by StartOtpTask and cleared on cancel,
    /// on clean-up and after each handled result.
    /// </summary>
    private PushOtpTask _pushTask;

    public OnboardingOtpPushLoginHandler(IActionCenter actionCenter,
        AppSettings appSettings,
        ControllerLoginApi controllerLoginApi,
        LoginData loginData)
        : base(actionCenter, appSettings, controllerLoginApi, loginData)
    {
    }

    protected override bool CanAutoLogin(bool allowAutoLogin) => false;

    protected override void RemoveErrorMessages(OnBoardingOtpAction action)
    {
    }

    /// <summary>
    /// Marks the running task canceled, so its finally block neither sets HasResult nor requests
    /// processing.
    /// </summary>
    protected override Task CleanUpAsync(OnBoardingOtpAction action)
    {
        if (_pushTask != null)
        {
            _pushTask.Canceled = true;
        }

        _pushTask = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// If a task is running, the UI first gets the action with the waiting indicator off, and then
    /// the handler finishes to login.
    /// </summary>
    protected override async Task HandleCancelAsync(OnBoardingOtpAction action)
    {
        Log.Info("Cancelling on-boarding with Push.");
        LoginApi.CleanUp();

        if (_pushTask != null)
        {
            _pushTask.Canceled = true;
            _pushTask = null;
            action.WaitingPush = false;
            await RequestNewInputAsync(action, autoLogin: false).ConfigureAwait(false);
        }

        await FinishAsync(LoginState.Login).ConfigureAwait(false);
    }

    protected override Task DefaultActionDataAsync(OnBoardingOtpAction action)
    {
        //Remove OTP/RADIUS challenge message placeholder.
        action.Message = string.IsNullOrEmpty(LoginData.OnBoardingOtpMessage)
            ? DisplayMessages.DefaultOnBoardingOtpPushMessage
            : LoginData.OnBoardingOtpMessage.Replace("%RADIUS_MESSAGE%", string.Empty);
        action.Username = LoginData.OnBoardingUsername;
        action.Push = true;
        action.WaitingPush = true;
        // The push request starts while the default data is built, so it is already running before
        // any input arrives.
        StartOtpTask();
        return Task.CompletedTask;
    }

    private void StartOtpTask()
    {
        // The lambda captures this local rather than _pushTask, so a canceled or replaced round
        // only reads its own Canceled flag.
        var pushTask = new PushOtpTask();

        pushTask.Task = Task.Run(async () =>
        {
            try
            {
                await LoginApi.LoginWithOnBoardingOtpAsync(LoginData, "push", () => pushTask.Canceled);
            }
            finally
            {
                // A canceled round does nothing here. Otherwise HasResult is set whether the call
                // succeeded or threw, and any exception stays in the Task for HandleInputAsync to
                // observe.
                if (!pushTask.Canceled)
                {
                    pushTask.HasResult = true;
                    RequireProcessing();
                }
            }

        });
        // Assigned after Task.Run, so the background work can already be running before _pushTask
        // refers to it.
        _pushTask = pushTask;
    }

    protected override async Task HandleInputAsync(OnBoardingOtpAction action)
    {
        // With no round running, for example after a previous result was handled, a new round
        // starts and the waiting state is shown.
        if (_pushTask == null)
        {
            StartOtpTask();
            action.WaitingPush = true;
            await RequestNewInputAsync(action, autoLogin: false).ConfigureAwait(false);
            return;
        }

        if (_pushTask != null && !_pushTask.HasResult)
        {
            // Still waiting, so the action is handed back to the UI unchanged.
            await RequestNewInputAsync(action, autoLogin: false).ConfigureAwait(false);
            return;
        }

        action.WaitingPush = false;
        try
        {
            // Awaiting rethrows any exception from the background login call, and the catch blocks
            // below map it.
            await _pushTask.Task.ConfigureAwait(false);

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
            Log.Info("Onboarding OTP push login aborted due to collective failover during login finalization.");
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            action.ExtraErrorMessage = e.ExtraErrorMessage;
            await RequestNewInputAsync(action, autoLogin: false).ConfigureAwait(false);
        }
        catch (HttpPreconditionFailedException)
        {
            await GoBackToLoginAsync(new ErrorMessage(DisplayMessages.OnBoardingFailedError)).ConfigureAwait(false);
        }
        catch (OnBoardingLoginException)
        {
            await GoBackToLoginAsync(new ErrorMessage(DisplayMessages.OnBoardingLoginFailed)).ConfigureAwait(false);
        }
        catch (NoEntitlementException)
        {
            await GoBackToLoginAsync(new ErrorMessage(DisplayMessages.NoEntitlementToken)).ConfigureAwait(false);
        }
        finally
        {
            // Cleared on every outcome, so the next input starts a fresh push round through the
            // null check above.
            _pushTask = null;
        }
    }

    /// <summary>
    /// Cleans up the login API before finishing, as HandleCancelAsync does.
    /// </summary>
    private async Task GoBackToLoginAsync(ErrorMessage error)
    {
        LoginApi.CleanUp();
        await FinishAsync(new LoginHandlerResult(LoginState.Login, error)).ConfigureAwait(false);
    }
}
