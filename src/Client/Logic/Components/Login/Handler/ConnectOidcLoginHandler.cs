using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;
public class ConnectOidcLoginHandler : ConnectLoginHandler<ExternalLoginAction>
{
	private readonly ISecureStorage _secureStorage;
	private readonly ProviderHandlerFactory _providerHandlerFactory;
	private readonly OidcProvider _provider;

	private ProviderHandler? _providerHandler;
	private bool _tryProviderLogin;
	private bool _switchUser;
	private bool _blockRetry;

	public ConnectOidcLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi loginApi,
		ISecureStorage secureStorage, ProviderHandlerFactory providerHandlerFactory, LoginData loginData, OidcProvider provider)
		: base(actionCenter, appSettings, loginApi, loginData)
	{
		_secureStorage = secureStorage;
		_providerHandlerFactory = providerHandlerFactory;
		_provider = provider;
	}

	protected override async Task HandleCancelAsync(ExternalLoginAction action)
	{
		// Cancel only takes effect while a browser login is in progress and the handler is not
		// already waiting for the user to try again.
		if (!_tryProviderLogin && action.LoginInProgress)
		{
			CleanProviderHandler();
			action.LoginInProgress = false;
			await RequestNewInputAsync(action).ConfigureAwait(false);
		}
	}

	protected override Task DefaultActionDataAsync(ExternalLoginAction action)
	{
		try
		{
			// A badly formatted stored token is logged and ignored, leaving the username and
			// refresh token unchanged.
			var oidcRefreshToken = OidcRefreshToken.CreateFromJson(_secureStorage.FetchOidcRefreshToken(_provider.Name));
			action.Username = oidcRefreshToken?.Username;
			action.Provider = _provider.Name;
			_provider.RefreshToken = oidcRefreshToken?.RefreshToken;
		}
		catch (FormatException)
		{
			Log.Warn("Stored RefreshToken not properly formatted.");
		}

		return Task.CompletedTask;
	}

	protected override Task CleanUpAsync(ExternalLoginAction action)
	{
		_providerHandler?.CleanUp();
		_providerHandler = null;
		_tryProviderLogin = false;
		return Task.CompletedTask;
	}

	protected override bool CanAutoLogin(bool allowAutoLogin)
	{
		// Browser sign-in starts on its own only when both the caller and the app settings allow
		// it.
		return allowAutoLogin && AppSettings.AutoSaml;
	}

	protected override void RemoveErrorMessages(ExternalLoginAction action)
	{
	}

	private async Task HandleExceptionsThatCanBeRetriedAsync(ExternalLoginAction action)
	{
		action.AutoLoginOngoing = true;
		// use the ongoing login happening in the uri interceptor for authentication
		await RequestNewInputAsync(action, true).ConfigureAwait(false);
	}

	protected override async Task HandleInputAsync(ExternalLoginAction action)
	{
		try
		{
			// Provider details are fetched only while no tokens are held.
			if (!_provider.HasTokens)
			{
				var providerDetail = await FetchProviderDetailsAsync().ConfigureAwait(false);
				_provider.UpdateDetails(providerDetail);
			}
		}
		catch (CollectiveFailoverPendingException)
		{
			Log.Info("OIDC login aborted due to collective failover during provider details fetch.");
			return;
		}
		catch (IOErrorMessageException ex)
		{
			action.ErrorMessage = ex.ErrorMessage;
			if (AutoLoginOngoing)
			{
				await HandleExceptionsThatCanBeRetriedAsync(action).ConfigureAwait(false);
				throw;
			}
		}
		catch (ErrorMessageException ex)
		{
			action.ErrorMessage = ex.ErrorMessage;
			await RequestNewInputAsync(action).ConfigureAwait(false);
			return;
		}
		catch (Exception ex)
		{
			Log.Warn($"Failed to download additional provider details: '{ex.Message}'");
			action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
			await RequestNewInputAsync(action).ConfigureAwait(false);
			return;
		}

		// Switching user drops the stored refresh token so the next browser login cannot silently
		// reuse the previous account.
		if (action.SwitchUser)
		{
			_provider.RefreshToken = null;
			action.Username = null;
			_secureStorage.RemoveOidcRefreshToken(_provider.Name);
			_switchUser = action.SwitchUser;
			action.SwitchUser = false;
		}

		/*
		 * With OIDC authentication, we delegate the authentication to the browser. To try to keep the URL or loopback mode,
		 * we don't override the plugin URI or port and spin up a temporary http server to retrieve the response from the browser.
		 * For that reason we can't cancel the verification state machine, and it will keep spinning up http servers and open browsers at
		 * intervals of 250 ms each time. For that reason, we temporarily block the retry loop until the OIDC authentication has been
		 * issued from either the restarting Connect, or by the user clicking try again
		 */
		if (!_blockRetry && _providerHandler is not null && action.LoginInProgress && !_tryProviderLogin)
		{
			// Reuses the browser flow already running instead of starting another; the retry block
			// keeps this from firing again too soon.
			await RequestNewInputAsync(action).ConfigureAwait(false);
			try
			{
				((OidcHandler)_providerHandler).Retry(_switchUser, action.LiveAppInstance);
			}
			catch (ErrorMessageException ex)
			{
				Log.Warn($"OIDC retry failed '{ex.Message}'");
				action.ErrorMessage = ex.ErrorMessage;
				await RequestNewInputAsync(action).ConfigureAwait(false);
			}
				
			return;
		}
		Log.Debug($"providerHandler is null: {_providerHandler is null}");

		bool loginStatus;
		try
		{
			loginStatus = await ValidateLoginAsync(action);
		}
		catch (CollectiveFailoverPendingException)
		{
			Log.Info("OIDC login aborted due to collective failover during login validation.");
			return;
		}

		// A new browser authentication starts only when validation failed and no flow is active or
		// waiting for the user to try again.
		if (!loginStatus && !_tryProviderLogin && _providerHandler is null)
		{
			// An error from validation is shown to the user rather than starting a browser login,
			// except during auto-login.
			if (action.ErrorMessage.HasError() && !action.AutoLoginOngoing)
			{
				await RequestNewInputAsync(action).ConfigureAwait(false);
				return;
			}

			// We are not logged in. Start a new authentication
			action.LoginInProgress = true;
			_providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider);

			try
			{
				// Blocks the retry branch while the browser flow starts, so repeated inputs do not
				// open extra browsers or servers.
				_blockRetry = true;
				if (await _providerHandler.RenewTokenAsync(async () => await HandleHandlerInputAsync(action).ConfigureAwait(false),
						action.LiveAppInstance, _switchUser, AutoLoginOngoing)
						.ConfigureAwait(false))
				{
					_blockRetry = false;
					// We were able to get the provider id token, but failed to log in. There might be
					// some error detail returned from the Controller, and we need to collect it
					CleanProviderHandler();
					// The handler is cleaned up before validating again, so a failure leaves no
					// browser flow behind and error details from the controller reach the action.
					if (await ValidateLoginAsync(action))
					{
						return;
					}

					// We failed to login with the returned tokens.
					action.LoginInProgress = false;
				}

				// Unblocks retries one second later on the thread pool; the task is not awaited,
				// so this method returns without waiting for it.
				_ = Task.Delay(1000).ContinueWith(_ => _blockRetry = false, TaskScheduler.Default);

				// Without a refresh token no username is known, so the stale one is cleared from
				// the display.
				if (string.IsNullOrEmpty(_provider.RefreshToken))
				{
					action.Username = null;
				}
			}
			catch (CollectiveFailoverPendingException)
			{
				Log.Info("OIDC login aborted due to collective failover during token renewal.");
				return;
			}
			catch (IOErrorMessageException ex)
			{
				Log.Warn($"OIDC login failed '{ex.Message}'");
				action.ErrorMessage = ex.ErrorMessage;
				if (AutoLoginOngoing)
				{
					await HandleExceptionsThatCanBeRetriedAsync(action).ConfigureAwait(false);
					throw;
				}

				action.LoginInProgress = false;
				action.Username = null;
				CleanProviderHandler();
			}
			catch (ErrorMessageException ex)
			{
				Log.Warn($"OIDC login failed '{ex.Message}'");
				action.ErrorMessage = ex.ErrorMessage;
				action.LoginInProgress = false;
				action.Username = null;
				CleanProviderHandler();
			}

			await RequestNewInputAsync(action).ConfigureAwait(false);
		}
		else if (_tryProviderLogin) // We failed to get the provider id token. We can't do any more retries until the user has pressed try again
		{
			action.LoginInProgress = false;
			action.Username = null;
			_tryProviderLogin = false;

			// Falls back to a generic message so the user always sees why the login stopped.
			if (!action.ErrorMessage.HasError())
			{
				action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
			}
			CleanProviderHandler();
			_provider.DiscardToken();
			await RequestNewInputAsync(action).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Callback from the provider handler when it cannot get tokens; it marks that state and asks
	/// for processing again so the failed-token branch runs.
	/// </summary>
	private async Task HandleHandlerInputAsync(ExternalLoginAction action)
	{
		_tryProviderLogin = true;
		action.LoginInProgress = false;
		CleanProviderHandler();
		await RequestNewInputAsync(action, true).ConfigureAwait(false);
		RequireProcessing();
	}

	private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
	{
		try
		{
			if (!_provider.HasTokens)
			{
				Log.Debug("OIDC tokens missing, don't try logging in yet.");
				return false;
			}

			await LoginAsync().ConfigureAwait(false);
			await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
			return true;
		}
		catch (OnBoardingOtpException ex)
		{
			try
			{
				// If the id token had no username but the controller supplied one, validation is
				// retried once with it; once a username is set, a second onboarding exception goes
				// on to OTP setup.
				if (!string.IsNullOrEmpty(ex.Username) && string.IsNullOrEmpty(_provider.Username))
				{
					Log.Info("Couldn't get the username from the  IdToken. Will retry the on-boarding cookie for the username from the Controller");
					_provider.Username = ex.Username;
					return await ValidateLoginAsync(action);
				}
				LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
				await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
				return true;
			}
			catch (ErrorMessageException onBoardingEx)
			{
				action.ErrorMessage = onBoardingEx.ErrorMessage;
				return false;
			}
		}
		catch (IOErrorMessageException ex)
		{
			action.ErrorMessage = ex.ErrorMessage;
			if (AutoLoginOngoing)
			{
				await HandleExceptionsThatCanBeRetriedAsync(action).ConfigureAwait(false);
				throw;
			}

			return false;
		}
		catch (ErrorMessageException ex)
		{
			action.ErrorMessage = ex.ErrorMessage;
			return false;
		}
	}

	private void CleanProviderHandler()
	{
		_providerHandler?.CleanUp();
		_providerHandler = null;
	}
}
