/*
 * Drives login as a polled state machine: ProcessAsync runs each tick with the current time and
 * returns true once the handler reports LoggingIn. A retry timer gates every tick, and a pending
 * handler task is polled without blocking. The last result picks the next step: keep processing
 * onboarding with the same handler, or build a fresh handler, try auto-login, and otherwise start
 * an interactive login. The auto-login cancel event and network changes reset the timer so the
 * next tick acts at once.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login;

public class LoginLogic : IAsyncDisposable
{
    private readonly LoginData _loginData;
    private readonly Func<bool> _autoLoginEnabledProvider;
    private readonly LoginHandlerFactory _loginHandlerFactory;
    private readonly IControllerLoginApi _controllerLoginApi;
    private readonly bool _isPlap;
    private readonly RetryTimer _loginRetryTimer;
    private readonly IActionCenter _actionCenter;

    // On new Screen or online change retry auto login.
    private bool _retryAutoLogin = true;
    /// <summary>
    /// Set once by the cancel event and never cleared here; afterwards auto-login is tried again
    /// only for PLAP.
    /// </summary>
    private bool _autoLoginCancelled;
    /// <summary>
    /// Last completed handler result; null before the first one and after a faulted task, which
    /// ProcessAsync treats as LoginState.Login.
    /// </summary>
    private LoginHandlerResult _loginResult;
    private ILoginHandler _handler;
    private Task<LoginHandlerResult> _loginTask;

    public LoginLogic(LoginHandlerFactory loginHandlerFactory, IControllerLoginApi controllerLoginApi,
        LoginData loginData, IActionCenter actionCenter, Func<bool> autoLoginEnabledProvider, bool isPlap)
    {
        _loginData = loginData;
        _autoLoginEnabledProvider = autoLoginEnabledProvider;
        _loginHandlerFactory = loginHandlerFactory;
        _controllerLoginApi = controllerLoginApi;
        _actionCenter = actionCenter;
        _isPlap = isPlap;

        // Built with 1 and 30 as its bounds and Inactive behavior; ProcessAsync restarts it before
        // each attempt, and Reset is what lets the next tick through early.
        _loginRetryTimer = new RetryTimerIncreasing((TimePassed)1, (TimePassed)30, RetryTimer.Behavior.Inactive);
        _actionCenter.OnAutoLoginCancelledAsync += HandleAutoLoginCancelledAsync;
        // NetworkAddressChanged is a static event, so DisposeAsync must unsubscribe or the
        // instance stays referenced.
        NetworkChange.NetworkAddressChanged += HandleNetworkAddressChanged;
    }
    
    public async ValueTask DisposeAsync()
    {
        _actionCenter.OnAutoLoginCancelledAsync -= HandleAutoLoginCancelledAsync;
        NetworkChange.NetworkAddressChanged -= HandleNetworkAddressChanged;
        
        _controllerLoginApi.CleanUp();
        if (_handler != null)
            await _handler.DisposeAsync().ConfigureAwait(false);
    }

    public async Task<bool> ProcessAsync(ErrorMessage logoutErrorMessage, bool removeCredentialsOnLogout, Time currentTime)
    {
      
        if (_loginRetryTimer.HasTimedOut(currentTime) is false)
            return false;

        // If login task exist, check if it is completed.
        if (_loginTask != null)
        {
            try
            {
                if (_loginTask.IsCompleted is false)
                    return false;

                // Awaiting only after IsCompleted keeps the tick from blocking; a faulted or
                // canceled task rethrows here into the catches below.
                _loginResult = await _loginTask;
                _loginTask = null;
            }
            catch (TaskCanceledException)
            {
                _loginTask = null;
                return false;
            }
            catch (Exception)
            {
                // A failed task is dropped with the result before it, so the next tick starts a
                // new login instead of rethrowing the same fault.
                _loginTask = null;
                _loginResult = null;
                throw;
            }

            // A null result comes from StartNewLoginTaskAsync when no handler existed; returning
            // false lets a later tick start over.
            if (_loginResult == null)
                return false;
            return _loginResult.LoginState == LoginState.LoggingIn;
        }

        // If login completed with OnBoarding OTP, start using the handler to process OnBoarding.
        if (_loginResult?.LoginState == LoginState.NeedsProcessing)
        {
            // The handler is kept, and its processing task is polled by the block above on later
            // ticks.
            _loginTask = _handler.ProcessAsync();
            return false;
        }

        // Start next login task.
        if (_isPlap is true)
            // For PLAP we always need to set this to false, since we do not store them.
            _loginData.UseStoredCredentials = false;
        else
            _loginData.UseStoredCredentials = removeCredentialsOnLogout is false;

        // Restarted before the attempt so that, if nothing starts, the next try waits for the
        // timer.
        _loginRetryTimer.RestartTimer(currentTime);

        if (await PrepareNextTaskAsync(_loginData).ConfigureAwait(false))
        {
            _loginRetryTimer.Reset();
            return true;
        }
        
        ErrorMessage loginErrorMessage = null;
        // && binds tighter than ||, so PLAP tries auto-login on every pass, while others try once
        // per retry flag and only until cancelled.
        if (_retryAutoLogin && !_autoLoginCancelled || _isPlap)
        {
            _retryAutoLogin = false;

            var (result, errorMessage) = await TryAutoLoginAsync().ConfigureAwait(false);
            loginErrorMessage = errorMessage;
            if (result)
                return true;
        }

        // Autologin failed only retry without showing any error message.
        if (_retryAutoLogin && !_autoLoginCancelled)
        {
            // Only reached when TryAutoLoginAsync caught an IO error and set the retry flag again.
            _loginRetryTimer.RestartTimer(currentTime);
            return false;
        }

        var error = loginErrorMessage ?? _loginResult?.ErrorMessage;
        await _actionCenter.CleanUpAsync().ConfigureAwait(false);
        _loginRetryTimer.Reset();
        // The task is not awaited here; later ticks poll it through the block at the top.
        _loginTask = StartNewLoginTaskAsync(error, logoutErrorMessage);

        return false;
    }

    private async Task<bool> PrepareNextTaskAsync(LoginData loginData)
    {
        // No previous result means a plain login; LoggingIn means already signed in, so no handler
        // is built.
        var nextState = _loginResult?.LoginState ?? LoginState.Login;
        if (nextState == LoginState.LoggingIn)
            return true;

        if (_handler != null)
            await _handler.DisposeAsync().ConfigureAwait(false);

        _handler = await GetHandlerAsync(loginData, nextState).ConfigureAwait(false);
        return false;
    }

    /// <summary>
    /// With no handler this returns a finished task holding null, which ProcessAsync reads as not
    /// logged in.
    /// </summary>
    private Task<LoginHandlerResult> StartNewLoginTaskAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage)
    {
        if (_handler == null)
            return Task.FromResult<LoginHandlerResult>(null);

        return _isPlap ? _handler.StartAsync() : _handler.StartAsync(errorMessage, logoutErrorMessage);
    }
    /// <summary>
    /// Returns true only when auto-login succeeds with LoggingIn; a success in Login or any other
    /// state gives false with no error, and a failure passes on the result's error.
    /// </summary>
    private async Task<(bool IsLoggingIn, ErrorMessage ErrorMessage)> TryAutoLoginAsync()
    {
        ErrorMessage errorMessage = null;
        try
        {
            var (result, loginResult) = await _handler.AutoLoginAsync(_autoLoginEnabledProvider());
            if (result)
            {
                if (loginResult.LoginState == LoginState.LoggingIn)
                    return (true, errorMessage);

                if (loginResult.LoginState == LoginState.Login)
                    return (false, errorMessage);
            }
            else
                errorMessage = loginResult?.ErrorMessage;

        }

        // If an IO exception happens do not start showing login errors. We will retry.  
        catch (IOErrorMessageException e)
        {
            errorMessage = e.ErrorMessage;

            // After cancellation the IO error is handed back without re-arming retry, so
            // ProcessAsync goes on to show it.
            if (_autoLoginCancelled)
                return (false, errorMessage);

            Log.Warn($"Autologin failed due to {e.Message}. Will Retry.");
            // Re-arming the flag makes ProcessAsync wait for the timer and try auto-login again
            // instead of showing this error.
            _retryAutoLogin = true;
        }
        return (false, errorMessage);
    }

    private async Task<ILoginHandler> GetHandlerAsync(LoginData loginData, LoginState newState)
    {
        return newState switch
        {
            LoginState.Login => _loginHandlerFactory.CreateFromProvider(loginData),
            LoginState.OnBoardingOtp => await _loginHandlerFactory.CreateOnBoardingOtpLoginHandlerAsync(loginData).ConfigureAwait(false),
            _ => null
        };
    }

    /// <summary>
    /// Runs once per instance; it clears dialogs and controller state, disposes and drops the
    /// handler so the next pass can build a new one, and resets the timer.
    /// </summary>
    private async Task HandleAutoLoginCancelledAsync()
    {
        if (_autoLoginCancelled)
            return;

        _autoLoginCancelled = true;
       
        // Resets any dialog if an autologin was cancelled and immediately retry.
        await _actionCenter.CleanUpAsync().ConfigureAwait(false);
        _controllerLoginApi.CleanUp();
        if (_handler != null)
            await _handler.DisposeAsync().ConfigureAwait(false);

        _handler = null;
        _loginRetryTimer.Reset();
    }

    private void HandleNetworkAddressChanged(object sender, EventArgs eventArgs)
    {
        // Force a new login attempt
        _loginRetryTimer.Reset();
    }
}
