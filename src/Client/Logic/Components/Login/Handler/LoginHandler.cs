/*
 * Bridges a UI input request, in the form of an ILoginAction handed to IActionCenter, and an
 * awaited LoginHandlerResult. One action instance is reused: StartAsync wires its input and cancel
 * events, then waits on a TaskCompletionSource. FinishAsync completes that source with a final
 * state, and RequireProcessing completes it with NeedsProcessing. ProcessAsync then replaces the
 * source and runs HandleInputAsync. AutoLoginAsync runs HandleInputAsync once without user events,
 * with AutoLoginOngoing suppressing input requests not marked as autoLogin.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler;

public abstract class LoginHandler<T> : ILoginHandler, IAsyncDisposable where T : class, ILoginAction, new()
{
    protected readonly IActionCenter ActionCenter;

    private readonly T _consumerLoginAction;

    /// <summary>
    /// Replaced for each ProcessAsync round. Because completion uses TrySetResult, only the first
    /// of FinishAsync or RequireProcessing on a given source takes effect.
    /// </summary>
    private TaskCompletionSource<LoginHandlerResult> _taskSource;
    /// <summary>
    /// While true, RequestNewInputAsync drops every request not marked autoLogin.
    /// </summary>
    protected bool AutoLoginOngoing;

    protected LoginHandler(IActionCenter actionCenter)
    {
        ActionCenter = actionCenter;
        _consumerLoginAction = new T();
        _taskSource = new TaskCompletionSource<LoginHandlerResult>();
    }

    public async Task<(bool, LoginHandlerResult)> AutoLoginAsync(bool allowAutoLogin)
    {
        LoginHandlerResult loginResult = null;
        if (!CanAutoLogin(allowAutoLogin))
        {
            Log.Debug("Autologin not possible");
            return (false, loginResult);
        }

        AutoLoginOngoing = true;
        await DefaultActionDataAsync(_consumerLoginAction).ConfigureAwait(false);
        _consumerLoginAction.SetAutoLoginOngoingIfApplicable(true);
        await RequestNewInputAsync(_consumerLoginAction, true).ConfigureAwait(false);
        await HandleInputAsync(_consumerLoginAction);
        AutoLoginOngoing = false;
        _consumerLoginAction.SetAutoLoginOngoingIfApplicable(false);
        // If HandleInputAsync neither finished nor required processing, auto-login falls back to
        // the Login state with the action's error.
        if (!_taskSource.Task.IsCompleted)
        {
            Log.Debug("Task could not complete on autologin");
            loginResult = new LoginHandlerResult(LoginState.Login, _consumerLoginAction.ErrorMessage);
            return (false, loginResult);
        }

        try
        {
            loginResult = await _taskSource.Task;
            Log.Debug($"Task completed on autologin with next state '{loginResult.LoginState}'");
            // NeedsProcessing counts as not done, so the caller gets false together with that
            // result.
            return (loginResult.LoginState != LoginState.NeedsProcessing, loginResult);
        }
        catch (TaskCanceledException)
        {
            return (false, loginResult);
        }
    }

    public async Task<LoginHandlerResult> StartAsync()
    {
        await DefaultActionDataAsync(_consumerLoginAction).ConfigureAwait(false);
        _consumerLoginAction.OnUserInputAsync += HandleUserInputAsync;
        _consumerLoginAction.OnCancelAsync += HandleUserCancelAsync;
        await RequestNewInputAsync(_consumerLoginAction).ConfigureAwait(false);
        // Cleared once the first request has gone out, so later requests from this handler carry
        // no logout error.
        _consumerLoginAction.LogoutErrorMessage = null;
        return await _taskSource.Task.ConfigureAwait(false);
    }

    public Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null)
    {
        Log.Info("User input required for '" + GetType().Name + "'.");
        _consumerLoginAction.ErrorMessage = errorMessage;
        _consumerLoginAction.LogoutErrorMessage = logoutErrorMessage;
        return StartAsync();
    }

    public async Task<LoginHandlerResult> ProcessAsync()
    {
        // Errors are cleared and a fresh source is created, since the previous source may already
        // be completed and could not carry a second result.
        RemoveErrorMessagesInternal(_consumerLoginAction);
        _taskSource = new TaskCompletionSource<LoginHandlerResult>();
        await HandleInputAsync(_consumerLoginAction);
        return await _taskSource.Task;
    }


    private async Task HandleUserInputAsync()
    {
        // GoToLogin ends this handler with the Login state instead of processing the input.
        if (_consumerLoginAction.GoToLogin)
        {
            await FinishAsync(LoginState.Login).ConfigureAwait(false);
            return;
        }

        Log.Debug("Process new action data");
        await RequestNewInputAsync(_consumerLoginAction, true).ConfigureAwait(false);
        // The input is re-requested in authenticating mode first, then the awaiting caller
        // receives NeedsProcessing.
        RequireProcessing();
    }

    protected void RequireProcessing()
    {
        _taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing, null));
    }

    private async Task HandleUserCancelAsync()
    {
        Log.Debug("Process cancel for action");
        // The action is put into authenticating mode before the subclass decides what the cancel
        // means.
        await RequestNewInputAsync(_consumerLoginAction, true).ConfigureAwait(false);
        await HandleCancelAsync(_consumerLoginAction).ConfigureAwait(false);
    }

    public virtual async ValueTask DisposeAsync()
    {
        // Finishes with Setup. If the source is already completed, its result stays unchanged, but
        // events are still unhooked and cleanup still runs.
        await FinishAsync(LoginState.Setup).ConfigureAwait(false);
    }

    protected abstract bool CanAutoLogin(bool allowAutoLogin);

    protected Task FinishAsync(LoginState state)
    {
        return FinishAsync(new LoginHandlerResult(state));
    }

    protected async Task FinishAsync(LoginHandlerResult result)
    {
        Log.Debug($"Finish handler with new state '{result.LoginState}'");
        // Unhooking first stops later UI events from reaching a finished handler.
        _consumerLoginAction.OnUserInputAsync -= HandleUserInputAsync;
        _consumerLoginAction.OnCancelAsync -= HandleUserCancelAsync;
        await CleanUpAsync(_consumerLoginAction).ConfigureAwait(false);
        await ActionCenter.RemoveRequestAsync(_consumerLoginAction, true).ConfigureAwait(false);
        // Set last, so awaiting callers resume only after cleanup and removal of the request.
        _taskSource.TrySetResult(result);
    }

    protected abstract Task HandleInputAsync(T action);

    protected abstract Task HandleCancelAsync(T action);

    protected virtual Task CleanUpAsync(T action)
    {
        return Task.CompletedTask;
    }

    protected async Task RequestNewInputAsync(T action, bool autoLogin = false)
    {
        // For example, AutoLoginOngoing true with autoLogin false skips the request entirely.
        if (AutoLoginOngoing && !autoLogin)
        {
            Log.Debug("No action data requested because autostart is ongoing");
            return;
        }

        Log.Debug("Request new data for action '" + action.PrintClassName() + "'");
        // Authenticating mirrors autoLogin on every request that is sent.
        action.Authenticating = autoLogin;
        await ActionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    protected abstract Task DefaultActionDataAsync(T action);

    private void RemoveErrorMessagesInternal(T action)
    {
        action.ErrorMessage = null;
        RemoveErrorMessages(action);
    }

    protected abstract void RemoveErrorMessages(T action);
}
