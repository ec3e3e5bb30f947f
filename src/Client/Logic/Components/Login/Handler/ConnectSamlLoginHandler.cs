/*
 * Runs a SAML login as one step of the shared login-handler flow. HandleInputAsync fetches
 * provider details when the SAML provider holds no token, then validates the login. If validation
 * fails without an error, it starts a provider handler whose token-renewal callback,
 * HandleSamlHandlerInputAsync, sets _tryProviderLogin and requests another processing pass, and
 * the next pass validates again with the new token. _providerHandler and _tryProviderLogin are
 * shared by HandleInputAsync, HandleCancelAsync, the callback and CleanUpAsync, which must reset
 * them together. During auto-login, I/O errors are rethrown after input is requested in
 * authenticating mode.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler;

public class ConnectSamlLoginHandler : ConnectLoginHandler<ExternalLoginAction>
{
    private ProviderHandlerFactory _providerHandlerFactory;
    private SamlProvider _samlProvider;
    /// <summary>
    /// Non-null only while a provider login is open. CleanProviderHandler and CleanUpAsync both
    /// clean it up and clear it.
    /// </summary>
    private ProviderHandler _providerHandler;
    /// <summary>
    /// Set by the token-renewal callback. While true, the next HandleInputAsync pass validates the
    /// obtained token instead of starting another provider login, and cancel is ignored.
    /// </summary>
    private bool _tryProviderLogin;

    public ConnectSamlLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi loginApi,
        ProviderHandlerFactory providerHandlerFactory, LoginData loginData, SamlProvider samlProvider)
        : base(actionCenter, appSettings, loginApi, loginData)
    {
        _providerHandlerFactory = providerHandlerFactory;
        _samlProvider = samlProvider;
    }

    protected override async Task HandleCancelAsync(ExternalLoginAction action)
    {
        // Cancel only matters while a provider login waits on the user; after the callback has set
        // _tryProviderLogin, the validation pass decides the outcome.
        if (!_tryProviderLogin && action.LoginInProgress)
        {
            CleanProviderHandler();
            action.LoginInProgress = false;
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }

    protected override Task DefaultActionDataAsync(ExternalLoginAction action)
    {
        // The base calls this before its first input request, in both StartAsync and
        // AutoLoginAsync.
        action.Provider = _samlProvider.Name;
        return Task.CompletedTask;
    }

    protected override Task CleanUpAsync(ExternalLoginAction action)
    {
        // FinishAsync in the base calls this, so any open handler is cleaned and the flag reset
        // before the request is removed.
        _providerHandler?.CleanUp();
        _providerHandler = null;
        _tryProviderLogin = false;
        return Task.CompletedTask;
    }

    protected override bool CanAutoLogin(bool allowAutoLogin)
    {
        // Both must hold: allowAutoLogin true with AutoSaml false gives false.
        return allowAutoLogin && AppSettings.AutoSaml;
    }

    /// <summary>
    /// Nothing extra to clear: RemoveErrorMessagesInternal in the base has already set ErrorMessage
    /// to null before calling this.
    /// </summary>
    protected override void RemoveErrorMessages(ExternalLoginAction action)
    {
    }
    /// <summary>
    /// Authenticating mode lets RequestNewInputAsync through even while AutoLoginOngoing is set.
    /// Callers rethrow afterwards so the exception reaches the auto-login caller.
    /// </summary>
    private async Task HandleExceptionsThatCanBeRetriedAsync(ExternalLoginAction action)
    {
        action.AutoLoginOngoing = true;
        await RequestNewInputAsync(action, true).ConfigureAwait(false);
    }

    protected override async Task HandleInputAsync(ExternalLoginAction action)
    {
        try
        {
            // Details are fetched only when no token is held yet, so RedirectUrl is set before a
            // provider handler is created from _samlProvider.
            if (string.IsNullOrEmpty(_samlProvider.Token))
            {
                var provider = await FetchProviderDetailsAsync().ConfigureAwait(false);
                _samlProvider.RedirectUrl = provider.RedirectUrl;
            }
        }
        catch (CollectiveFailoverPendingException)
        {
            // A pending collective failover ends this pass without setting an error or requesting
            // input.
            Log.Info("SAML login aborted due to collective failover during provider details fetch.");
            return;
        }
        catch (IOErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            // Outside auto-login, the error stays on the action and execution continues below.
            if (AutoLoginOngoing)
            {
                await HandleExceptionsThatCanBeRetriedAsync(action).ConfigureAwait(false);
                throw;
            }
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }
        catch (Exception e)
        {
            // Any other failure is logged and shown as a generic internal error.
            Log.Warn("Failed to download additional provider details: '" + e.Message + "'");
            action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        // A pass with the handler still open, a login in progress and no token yet retries the
        // existing handler instead of creating a new one.
        if (_providerHandler != null && action.LoginInProgress && !_tryProviderLogin)
        {
            await RequestNewInputAsync(action).ConfigureAwait(false);
            // The cast requires the factory to have produced a SamlHandler for a SamlProvider.
            try
            {
                ((SamlHandler)_providerHandler).Retry(_samlProvider, action.LiveAppInstance);
            }
            catch (ErrorMessageException e)
            {
                Log.Warn("SAML retry failed '" + e.Message + "'");
                action.ErrorMessage = e.ErrorMessage;
                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }
        }
        else
        {
            bool loginValidated;
            try
            {
                loginValidated = await ValidateLoginAsync(action);
            }
            catch (CollectiveFailoverPendingException)
            {
                Log.Info("SAML login aborted due to collective failover during login validation.");
                return;
            }
            // A new provider login starts only when no handler is open, validation failed and no
            // provider token has arrived.
            if (_providerHandler is null && !loginValidated && !_tryProviderLogin)
            {
                // ValidateLoginAsync records an error for every failure except
                // HttpSeeOtherException. So only that redirect case continues on to the provider
                // login.
                if (action.ErrorMessage.HasError())
                {
                    await RequestNewInputAsync(action).ConfigureAwait(false);
                    return;
                }
                action.LoginInProgress = true;
                _providerHandler = _providerHandlerFactory.CreateProviderHandler(_samlProvider, false);
                try
                {
                    // HandleSamlHandlerInputAsync is handed over as the callback, and the current
                    // auto-login state is passed through.
                    await _providerHandler.RenewTokenAsync( async () => await HandleSamlHandlerInputAsync(action).ConfigureAwait(false), action.LiveAppInstance, false, AutoLoginOngoing).ConfigureAwait(false);
                }
                catch (IOErrorMessageException e)
                {
                    Log.Warn("SAML login failed '" + e.Message + "'");
                    action.ErrorMessage = e.ErrorMessage;
                    if (AutoLoginOngoing)
                    {
                        action.AutoLoginOngoing = true;
                        await RequestNewInputAsync(action, true).ConfigureAwait(false);
                        // Rethrown so AutoLoginAsync's caller sees the failure; the handler is
                        // left open in this case.
                        throw;
                    }
                    action.LoginInProgress = false;
                    CleanProviderHandler();
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn("SAML login failed '" + e.Message + "'");
                    action.ErrorMessage = e.ErrorMessage;
                    action.LoginInProgress = false;
                    CleanProviderHandler();
                }
                // Reached after RenewTokenAsync returns and after a caught error, so the user is
                // asked for input again unless the exception was rethrown.
                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }

            // Without a provider token, reaching here means validation succeeded or a handler is
            // still open, so nothing more is done.
            if (!_tryProviderLogin)
            {
                return;
            }
            // After a pass that ran with a provider token, the flag is reset, the handler is
            // cleaned and the token discarded. If no error was recorded, the contact-administrator
            // message is set.
            action.LoginInProgress = false;
            _tryProviderLogin = false;
            if (!action.ErrorMessage.HasError())
            {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
            }
            CleanProviderHandler();
            _samlProvider.DiscardToken(false);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }
        return;
    }

    private async Task HandleSamlHandlerInputAsync(ExternalLoginAction action)
    {
        // Marks the renewal as finished before cleaning the handler. RequireProcessing then
        // completes the pending base task with NeedsProcessing.
        _tryProviderLogin = true;
        action.LoginInProgress = false;
        CleanProviderHandler();
        await RequestNewInputAsync(action, true).ConfigureAwait(false);
        RequireProcessing();
        return;
    }

    private void CleanProviderHandler()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }

    private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
    {
        ErrorMessage error = null;
        try
        {
            await LoginAsync().ConfigureAwait(false);
            await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
            return true;
        }
        catch(HttpSeeOtherException) 
        {
            return false;
        }
        catch (OnBoardingOtpException e)
        {
            try
            {
                // The controller's username from the exception is used only when the SAML token
                // supplied none. For example, a non-empty e.Username with an empty provider
                // Username triggers one recursive call, which then takes this branch because
                // Username is now set.
                if (string.IsNullOrEmpty(e.Username) || !string.IsNullOrEmpty(_samlProvider.Username))
                {
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();    
                    await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
                    return true;
                }
                Log.Info("Couldn't get the username from the SAML Token. Will retry the on-boarding cookie for the username from the Controller");
                _samlProvider.Username = e.Username;
                return await ValidateLoginAsync(action);
            }
            catch (ErrorMessageException inner)
            {
                error = inner.ErrorMessage;
            }
        }
        catch (IOErrorMessageException e) when (AutoLoginOngoing)
        {
            action.ErrorMessage = e.ErrorMessage;
            action.AutoLoginOngoing = true;
            await RequestNewInputAsync(action, true).ConfigureAwait(false);
            throw;
        }
        catch (IOErrorMessageException e)
        {
            error = e.ErrorMessage;
        }
        catch (ErrorMessageException e)
        {
            error = e.ErrorMessage;
        }
        // The remaining catch paths end here, leaving their error on the action for
        // HandleInputAsync to check.
        action.ErrorMessage = error;
        return false;
    }
}
