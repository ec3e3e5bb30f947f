/*
 * Drives a username-and-password login. DefaultActionDataAsync fills the action from the profile's
 * stored credentials and the provider's remember-me flag. HandleInputAsync checks the input, hands
 * the chosen credentials to the provider, runs the shared LoginAsync and finishes in the
 * logging-in or onboarding-OTP state. StoreSettings runs only after the login succeeds or asks for
 * onboarding OTP, so a failed attempt never changes the stored credentials or remember-me. Login
 * failures become error messages on the action, followed by a new input request.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;
public class ConnectCredentialsLoginHandler : ConnectLoginHandler<CredentialsLoginAction>
{
	private readonly ISecureStorage _secureStorage;
	private readonly ISettingsManager _settingsManager;
	private readonly CredentialProvider _provider;

	public ConnectCredentialsLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
		IControllerLoginApi controllerLoginApi, ISecureStorage secureStorage, ISettingsManager settingsManager,
		LoginData loginData, CredentialProvider provider) : base(actionCenter, appSettings, controllerLoginApi,
		loginData)
	{
		_secureStorage = secureStorage;
		_settingsManager = settingsManager;
		_provider = provider;
	}

	protected override Task HandleCancelAsync(CredentialsLoginAction action)
	{
		return Task.CompletedTask;
	}

	protected override Task DefaultActionDataAsync(CredentialsLoginAction action)
	{
		action.RememberMe = _provider.RememberMe;

		// Credentials are looked up by the current settings profile; when none are stored, the
		// username and password are set to null.
		var credentials = _secureStorage.FetchCredentials(_settingsManager.Profile);
		action.Username = credentials?.Username;
		action.Password = credentials?.SecurePassword;
		action.UseStoredCredentials = LoginData.UseStoredCredentials;
		return Task.CompletedTask;
	}

	protected override bool CanAutoLogin(bool allowAutoLogin)
	{
		var hasCredentials = _secureStorage.HasCredentials(_settingsManager.Profile);

		// Auto-login is always allowed in service mode and in web mode whenever credentials are
		// stored. Otherwise it needs stored credentials, the caller's permission and remember-me
		// turned on.
		return _settingsManager.IsService || (_settingsManager.IsWeb && hasCredentials) ||
		       (hasCredentials && allowAutoLogin && _provider.RememberMe);
	}

	protected override void RemoveErrorMessages(CredentialsLoginAction action)
	{
	}

	protected override async Task HandleInputAsync(CredentialsLoginAction action)
	{
		var username = action.Username;
		// The password is cloned into a local owned by this method, then the action's copy is
		// disposed, so the secret does not stay on the action once input is read; a missing
		// password becomes empty.
		using var password = action.Password?.Clone() ?? SecureBytes.Empty;
		action.Password?.Dispose();
		
		// A stored-credentials login may come with an empty password because the stored one is
		// fetched below; a missing username always fails.
		if (string.IsNullOrEmpty(username) || (!action.UseStoredCredentials && password.Length == 0))
		{
			Log.Debug("No credentials provided.");
			action.ErrorMessage = new ErrorMessage(new AuthenticationDisplayMessages().AuthenticationFailed);
			await RequestNewInputAsync(action).ConfigureAwait(false);
			return;
		}

		// With stored credentials the typed password is ignored; if nothing is stored, the
		// credentials get an empty password.
		var tempPassword = action.UseStoredCredentials ? _secureStorage.FetchCredentials(_settingsManager.Profile)?.SecurePassword : password;
		var credentials = new Credentials(username, tempPassword?.Clone() ?? new SecureBytes([]));
		_provider.Credentials = credentials;

		try
		{
			await LoginAsync();
			// Settings are saved only after a successful login and before finishing.
			StoreSettings(action, credentials);
			await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
		}
		catch (OnBoardingOtpException)
		{
			// Onboarding OTP means the credentials were accepted, so settings are saved before the
			// OTP seed is set up.
			StoreSettings(action, credentials);
			try
			{
				LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
				await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
			}
			catch (CollectiveFailoverPendingException)
			{
				Log.Info("Credentials login aborted due to collective failover during onboarding OTP setup.");
			}
			catch (ErrorMessageException ex)
			{
				action.ErrorMessage = ex.ErrorMessage;
				await RequestNewInputAsync(action).ConfigureAwait(false);
			}
		}
		catch (CollectiveFailoverPendingException)
		{
			Log.Info("Credentials login aborted due to collective failover during login.");
		}
		catch (IOErrorMessageException ex)
		{
			// During auto-login the error is shown with auto-login marked ongoing, then rethrown
			// so the caller still sees the connection failure.
			if (AutoLoginOngoing)
			{
				action.ErrorMessage = ex.ErrorMessage;
				action.AutoLoginOngoing = true;
				await RequestNewInputAsync(action, true).ConfigureAwait(false);
				throw;
			}

			action.ErrorMessage = ex.ErrorMessage;
			await RequestNewInputAsync(action).ConfigureAwait(false);
		}
		catch (ErrorMessageException ex)
		{
			action.ErrorMessage = ex.ErrorMessage;
			await RequestNewInputAsync(action).ConfigureAwait(false);
		}
	}

	private void StoreSettings(CredentialsLoginAction action, Credentials credentials)
	{
		if (_settingsManager.IsService)
		{
			return;
		}

		if (LoginData.ForceKeepMeSignedIn is not null)
		{
			// Enabled and Disabled override the user's choice, Show takes the user's checkbox, and
			// any other value keeps the current setting.
			_provider.RememberMe = LoginData.ForceKeepMeSignedIn switch
			{
				Toggle.Enabled => true,
				Toggle.Disabled => false,
				Toggle.Show => action.RememberMe,
				_ => _provider.RememberMe
			};
		}
		else
		{
			_provider.RememberMe = action.RememberMe;
		}

		// The updated remember-me flag is pushed to the setup before credentials are stored or
		// removed.
		AppSettings.Setup.UpdateIdentityProvider(_provider);

		// With remember-me off, any credentials stored earlier for the profile are deleted.
		if (_provider.RememberMe)
		{
			_secureStorage.StoreCredentials(credentials, _settingsManager.Profile);
			return;
		}
		_secureStorage.RemoveCredentials(_settingsManager.Profile);
	}
}
