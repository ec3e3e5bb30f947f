/*
 * Drives onboarding OTP login with a FIDO2 authenticator. The first input starts the Fido2Handler,
 * which reports progress through its OnStateChangeAsync event. Each state change updates the
 * shared action with the PIN prompt or error text and asks the UI for new input. On success the
 * handler result goes to the login API, while errors are stored instead of being shown at once.
 * When the Fido2Handler is no longer active and no login call runs, the next input finishes the
 * handler, either to LoggingIn or back to login, and then resets the Fido2Handler, the stored
 * error and the PIN.
 */
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.FIDO2;
using Shared.Debug;
using ErrorMessage = Shared.Client.Logic.Components.Ui.Types.ErrorMessage;

namespace Shared.Client.Logic.Components.Login.Handler;

public class OnboardingOtpFido2LoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
{
    /// <summary>
    /// Error to show on the login screen when the handler finishes. It is set by the state-change
    /// callback or the login call and read only in HandleInputAsync, so failures are deferred until
    /// the finishing input.
    /// </summary>
    private ErrorMessage _backToLoginError;
    /// <summary>
    /// True while LoginWithOtpAsync calls the login API. HandleInputAsync ignores input while it is
    /// set, so the handler can't finish in the middle of that call.
    /// </summary>
    private bool _loginOngoing;
    /// <summary>
    /// Action the state-change callback writes to. It is set in StartOtpTaskAsync and cleared in
    /// CleanUpAsync only after the callback is unsubscribed.
    /// </summary>
    private OnBoardingOtpAction _action;

    private readonly Fido2Handler _fido2Handler;

    /// <summary>
    /// Private so that callers go through CreateAsync, which awaits a reset that a constructor
    /// can't await.
    /// </summary>
    private OnboardingOtpFido2LoginHandler(Ui.Interfaces.IActionCenter actionCenter,
        AppSettings appSettings,
        Controller.Interfaces.IControllerLoginApi controllerLoginApi,
        Fido2Handler fido2Handler,
        LoginData loginData)
        : base(actionCenter, appSettings, controllerLoginApi, loginData)
    {
        _fido2Handler = fido2Handler;
    }

    public static async Task<OnboardingOtpFido2LoginHandler> CreateAsync(Ui.Interfaces.IActionCenter actionCenter,
        AppSettings appSettings,
        Controller.Interfaces.IControllerLoginApi controllerLoginApi,
        Fido2Handler fido2Handler,
        LoginData loginData)
    {
        var result = new OnboardingOtpFido2LoginHandler(actionCenter, appSettings, controllerLoginApi, fido2Handler, loginData);
        await result._fido2Handler.ResetAsync().ConfigureAwait(false);
        return result;
    }

    protected override bool CanAutoLogin(bool allowAutoLogin) => false;

    protected override void RemoveErrorMessages(OnBoardingOtpAction action)
    {
    }

    /// <summary>
    /// Unsubscribing first keeps a state change raised during clean-up from running
    /// HandleFido2StateChangeAsync, which dereferences _action.
    /// </summary>
    protected override async Task CleanUpAsync(OnBoardingOtpAction action)
    {
        _fido2Handler.OnStateChangeAsync -= HandleFido2StateChangeAsync;
        await _fido2Handler.CleanUpAsync().ConfigureAwait(false);
        _action = null;
    }

    /// <summary>
    /// Only the Fido2Handler is cleaned up here; the event subscription and _action are released in
    /// CleanUpAsync.
    /// </summary>
    protected override async Task HandleCancelAsync(OnBoardingOtpAction action)
    {
        Log.Info("Cancelling on-boarding with FIDO2.");
        await _fido2Handler.CleanUpAsync().ConfigureAwait(false);
        await FinishAsync(LoginState.Login).ConfigureAwait(false);
    }

    protected override Task DefaultActionDataAsync(OnBoardingOtpAction action)
    {
        action.Message = LoginData.OnBoardingOtpMessage ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
        action.Username = LoginData.OnBoardingUsername;
        action.FIDO2 = true;

        // With a usable Fido2Handler the action is left ready for the first input. Otherwise it is
        // marked not supported and gets the unsupported-platform message.
        if (!_fido2Handler.IsNull())
        {
            return Task.CompletedTask;
        }

        // IsNull() is true on this path, so NotSupported is set to true.
        action.NotSupported = _fido2Handler.IsNull();
        action.ErrorMessage = new ErrorMessage(DisplayMessages.FIDO2UnsupportedPlatform);
        return Task.CompletedTask;
    }


    private async Task StartOtpTaskAsync(OnBoardingOtpAction action)
    {
        // Only a FIDO2Otp seed can start the authenticator. With any other seed nothing is started
        // and _action is not set.
        if (LoginData.OnBoardingOtpSeed is not FIDO2Otp fido2Otp)
        {
            return;
        }

        _action = action;
        // Subscribed once and before InitiateAsync, so a PIN request raised while it runs is seen.
        _fido2Handler.OnStateChangeAsync -= HandleFido2StateChangeAsync;
        _fido2Handler.OnStateChangeAsync += HandleFido2StateChangeAsync;
        await _fido2Handler.InitiateAsync(fido2Otp).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs on each Fido2Handler state change. The PIN flag is reset first, so only the PinRequired
    /// state shows the PIN field. An Error status is only recorded, not shown, and surfaces when
    /// the next input finishes the handler. Every branch ends by requesting new input so the UI
    /// gets the updated action.
    /// </summary>
    private async Task HandleFido2StateChangeAsync()
    {
        // default values
        _action.FIDO2PinRequired = false;

        switch (_fido2Handler.Status)
        {
            case Fido2Status.PinRequired:
                _action.FIDO2PinRequired = true;
                _action.ErrorMessage = null;
                break;
            case Fido2Status.Error:
                _backToLoginError = new ErrorMessage(_fido2Handler.Error.message);
                break;
            case Fido2Status.Success:
                // The login call runs inside the callback, so the request for new input below
                // waits until the login attempt is over.
                await LoginWithOtpAsync().ConfigureAwait(false);
                break;
            case Fido2Status.WaitingForAuthenticator:
                // A non-empty message is shown on the action without ending the flow.
                if (!string.IsNullOrEmpty(_fido2Handler.Error.message))
                {
                    _action.ErrorMessage = new ErrorMessage(_fido2Handler.Error.message);
                }

                break;
            case Fido2Status.Inactive:
            default:
                break;
        }

        await RequestNewInputAsync(_action, autoLogin: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Known login failures become _backToLoginError instead of propagating. A collective failover
    /// is only logged and leaves no error, so if the status is Success the next input finishes to
    /// LoggingIn.
    /// </summary>
    private async Task LoginWithOtpAsync()
    {
        _loginOngoing = true;
        try
        {
            // With no result the login call is skipped, but the finally block still clears the
            // flag and requests processing.
            if (_fido2Handler.Result != null)
            {
                await LoginApi.LoginWithOnBoardingOtpAsync(LoginData, _fido2Handler.Result, _fido2Handler.IsCanceled);
            }
        }
        catch (NoEntitlementException)
        {
            _backToLoginError = new ErrorMessage(DisplayMessages.NoEntitlementToken);
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info("Onboarding OTP FIDO2 login aborted due to collective failover during login finalization.");
        }
        catch (ErrorMessageException e)
        {
            _backToLoginError = new ErrorMessage(e.Message);
        }
        catch (OnBoardingLoginException)
        {
            _backToLoginError = new ErrorMessage(DisplayMessages.OnBoardingLoginFailed);
        }
        finally
        {
            _loginOngoing = false;
            // Requested after the flag is cleared, so the processing it triggers no longer sees a
            // login in progress.
            RequireProcessing();
        }
    }

    private Task GoBackToLoginAsync(ErrorMessage error)
        => FinishAsync(new LoginHandlerResult(LoginState.Login, error));

    protected override async Task HandleInputAsync(OnBoardingOtpAction action)
    {
        // The PIN is passed on every input before any check, so a PIN typed in answer to
        // PinRequired reaches the Fido2Handler.
        _fido2Handler.Pin = action.Fido2Pin;

        if (_fido2Handler.IsNull())
        {
            return;
        }

        // When the handler is inactive or canceled, the action is sent back to the UI first and
        // then the authenticator round starts. This is how the first input starts the flow.
        if (_fido2Handler.Status is Fido2Status.Inactive || _fido2Handler.IsCanceled())
        {
            await RequestNewInputAsync(action, autoLogin: false).ConfigureAwait(false);
            await StartOtpTaskAsync(action).ConfigureAwait(false);
            return;
        }

        // Input is ignored while the authenticator works or the login call runs; updates come
        // through the state-change callback.
        if (_fido2Handler.IsActive() || _loginOngoing)
        {
            return;
        }

        // Nothing more to handle
        if (_backToLoginError != null)
        {
            // A stored error takes precedence even when the status is Success.
            await GoBackToLoginAsync(_backToLoginError).ConfigureAwait(false);
        }
        else if (_fido2Handler.Status != Fido2Status.Success)
        {
            // The ?? only replaces a null message, so an empty handler message is passed through
            // as it is.
            await GoBackToLoginAsync(new ErrorMessage(_fido2Handler.Error.message ?? DisplayMessages.FIDO2InternalError)).ConfigureAwait(false);
        }
        else
        {
            try
            {
                // If FinishAsync throws ErrorMessageException, the handler goes back to login with
                // that message.
                await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
            }
            catch (ErrorMessageException e)
            {
                await GoBackToLoginAsync(e.ErrorMessage).ConfigureAwait(false);
            }
        }

        // Reset
        await _fido2Handler.ResetAsync().ConfigureAwait(false);
        // Runs after each finishing branch, so a later round starts without the old error or PIN.
        _backToLoginError = null;
        action.Fido2Pin = null;
    }
}
