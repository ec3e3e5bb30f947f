/*
 * Base for handlers that log into a controller. LoginAsync and FetchProviderDetailsAsync first
 * make sure the controller client is initialized from the shared LoginData, then call the login
 * API. A semaphore serializes that initialization and disposal, so DisposeAsync waits for any
 * initialization in progress. LoginAsync copies onboarding-OTP details into LoginData before
 * rethrowing, and turns an IOException into an IOErrorMessageException that carries a
 * could-not-connect message.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;
public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : class, ILoginAction, new()
{
	protected readonly AppSettings AppSettings;
	protected readonly IControllerLoginApi LoginApi;
	protected readonly LoginData LoginData;
	private readonly AuthenticationDisplayMessages _displayMessages;

	protected ConnectLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi loginApi,
		LoginData loginData) :
		this(actionCenter, appSettings, loginApi, loginData, new AuthenticationDisplayMessages())
	{
	}

	/// <summary>
	/// Lets one holder in at a time; shared by InitializeAsync and DisposeAsync.
	/// </summary>
	private readonly SemaphoreSlim _lock = new(1, 1);

	protected ConnectLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi loginApi,
		LoginData loginData, AuthenticationDisplayMessages displayMessages) : base(actionCenter)
	{
		AppSettings = appSettings;
		LoginApi = loginApi;
		LoginData = loginData;
		_displayMessages = displayMessages;
	}

	protected async Task LoginAsync()
	{
		try
		{
			await InitializeAsync(LoginData).ConfigureAwait(false);
			await LoginApi.LoginAsync(LoginData, _displayMessages).ConfigureAwait(false);
		}
		catch (OnBoardingOtpException ex)
		{
			// Stored so later steps can read the OTP message and username after this exception has
			// been handled.
			LoginData.OnBoardingOtpMessage = ex.OtpMessage;
			LoginData.OnBoardingUsername = ex.Username;
			throw;
		}
		catch (IOException)
		{
			throw new IOErrorMessageException(DisplayMessages.CouldNotEstablishConnection);
		}
	}

	protected async Task<ProviderNameObject?> FetchProviderDetailsAsync()
	{
		await InitializeAsync(LoginData).ConfigureAwait(false);
		var providerName = LoginData.IdentityProvider.Name;
		return await LoginApi.GetProviderDetailsAsync(providerName).ConfigureAwait(false);
	}

	private async Task InitializeAsync(LoginData loginData)
	{
		await _lock.WaitAsync().ConfigureAwait(false);

		try
		{
			// Checked while holding the lock, so two concurrent callers cannot both initialize the
			// controller.
			if (!LoginApi.IsControllerInitialized())
			{
				// Only the controller URL and provider name are passed; all three out results are
				// discarded.
				LoginApi.InitializeController(loginData.ControllerUrl, null, loginData.IdentityProvider.Name, null, out _,
					out _, out _);
			}
		}
		finally
		{
			_lock.Release();
		}
	}

	protected IOtpSeed InitializeOnBoardingOtpSeed()
	{
		return LoginApi.InitializeOnBoardingOtpSeed();
	}

	public override async ValueTask DisposeAsync()
	{
		await _lock.WaitAsync().ConfigureAwait(false);
		try
		{
			await base.DisposeAsync().ConfigureAwait(false);
		}
		finally
		{
			_lock.Release();
		}
	}
}
