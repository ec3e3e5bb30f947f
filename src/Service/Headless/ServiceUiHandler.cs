using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Service.Exceptions;

namespace Shared.Service.Headless {
	/// <summary>
	/// Stands in for the UI of a headless client: creates the profile of the configured controller
	/// link and answers the pending login actions from the configuration. Each login action is
	/// answered once per configuration; a failure or a login kind that cannot be answered is
	/// reported to the configurator connections, and the next configuration change answers again.
	/// </summary>
	public class ServiceUiHandler : IDisposable {
		private const int LogoutTimeoutMilliseconds = 10000;
		private readonly StatusProvider _statusProvider;
		private readonly IConfiguratorManager _configuratorManager;
		private readonly IPlatformTools _platformTools;
		private readonly SemaphoreSlim _profileLock = new(1, 1);
		private readonly object _lock = new();
		private int _configurationVersion;
		private ILoginAction _answeredAction;
		private int _answeredVersion;
		private bool _failureReported;
		private int _setupLoaded;

		public ServiceUiHandler(StatusProvider statusProvider, IConfiguratorManager configuratorManager, IPlatformTools platformTools) {
			_statusProvider = statusProvider;
			_configuratorManager = configuratorManager;
			_platformTools = platformTools;
			_statusProvider.ShouldAutoLogin = true;
			_statusProvider.OnPendingConsumerActionsUpdatedAsync += HandlePendingActionsAsync;
			_statusProvider.SetupLogic.OnSetupUpdated += HandleSetupUpdated;
		}

		/// <summary>
		/// A line for the configurator connections: "not-supported: ..." or "failed: ...".
		/// </summary>
		public event Action<string> OnReport;

		/// <summary>
		/// The connection status and the last report, for the status command.
		/// </summary>
		public string LastReport { get; private set; }

		public string Status => $"status: {_statusProvider.ConnectionStatus}" + (LastReport == null ? string.Empty : $" ({LastReport})");

		/// <summary>
		/// The configuration has changed: the profile of the link is ensured and the pending login
		/// action answered again.
		/// </summary>
		public void ApplyConfiguration() {
			lock (_lock) {
				_configurationVersion++;
				LastReport = null;
			}

			_ = Task.Run(async () => {
				await EnsureProfileAsync().ConfigureAwait(false);
				await HandlePendingActionsAsync().ConfigureAwait(false);
			});
		}

		/// <summary>
		/// The configured profile is ensured once, when the setup has loaded; later only a change
		/// of the configuration does it again (a failed creation also raises this event).
		/// </summary>
		private void HandleSetupUpdated() {
			if (!_statusProvider.AppSettings.Setup.Loading && Interlocked.Exchange(ref _setupLoaded, 1) == 0) {
				_ = Task.Run(EnsureProfileAsync);
			}
		}

		private async Task EnsureProfileAsync() {
			var link = _configuratorManager.ControllerUrl;
			if (link == null || _statusProvider.AppSettings.Setup.Loading) {
				return;
			}

			await _profileLock.WaitAsync().ConfigureAwait(false);
			try {
				var authority = UrlFormatter.ValidateControllerUrl(link.ToString(), null, out var config);
				var profile = _statusProvider.SetupLogic.FindProfile(authority, config.IdentityProviderName);
				if (profile == null || _statusProvider.AppSettings.Setup.SelectedProfile?.ExtractedId != profile.ExtractedId) {
					// Creates the profile, or selects it when it is stored already.
					Log.Info("Setting up the profile of the configured controller link.");
					await _statusProvider.SetupLogic.CreateNewProfileAsync(link.ToString()).ConfigureAwait(false);
				}
			} catch (Exception e) {
				Report($"failed: the profile of the configured link: {e.Message}");
			} finally {
				_profileLock.Release();
			}
		}

		private Task HandlePendingActionsAsync() {
			var action = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();
			if (action == null || action.Authenticating) {
				return Task.CompletedTask;
			}

			lock (_lock) {
				if (ReferenceEquals(action, _answeredAction) && _answeredVersion == _configurationVersion) {
					// Answered already: its error is reported once and it waits for a new configuration.
					if (action.ErrorMessage != null && !_failureReported) {
						_failureReported = true;
						Report($"failed: sign-in: {action.ErrorMessage.Message}");
					}

					return Task.CompletedTask;
				}

				_answeredAction = action;
				_answeredVersion = _configurationVersion;
				_failureReported = false;
			}

			_ = Task.Run(() => AnswerAsync(action));
			return Task.CompletedTask;
		}

		private async Task AnswerAsync(ILoginAction action) {
			try {
				Log.Info($"Answering '{action.GetType().Name}' from the configuration.");
				await action.ServiceResponseAsync(_configuratorManager).ConfigureAwait(false);
			} catch (ProviderNotSupportedException e) {
				lock (_lock) {
					_failureReported = true;
				}

				Report($"not-supported: {e.Message}");
			} catch (Exception e) {
				Report($"failed: sign-in: {e.Message}");
			}
		}

		private void Report(string line) {
			Log.Warn($"Service: {line}");
			LastReport = line;
			OnReport?.Invoke(line);
		}

		/// <summary>
		/// The service stops: the logic is told to sign out and is given a few seconds to do it
		/// before it is shut down.
		/// </summary>
		public void Dispose() {
			_statusProvider.OnPendingConsumerActionsUpdatedAsync -= HandlePendingActionsAsync;
			_statusProvider.SetupLogic.OnSetupUpdated -= HandleSetupUpdated;
			if (!_statusProvider.ConnectionStatus.IsLoggedIn()) {
				return;
			}

			Log.Info("Service stopping: signing out.");
			_statusProvider.Logout(false);
			SpinWait.SpinUntil(() => !_statusProvider.ConnectionStatus.IsLoggedIn(), LogoutTimeoutMilliseconds);
		}
	}
}
