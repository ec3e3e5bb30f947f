/*
 * Turns the status provider's state into UI messages for one connection. The constructor hooks
 * handlers onto six status provider events, each handler builds a contract and hands it to the
 * contract sender, and Dispose unhooks them all. Three of those events share SendSetModel, which
 * rebuilds the whole model each time. BuildModel reads the app settings, pending actions and
 * session details, and clears the one-shot failover flag as it reads it. BuildAction flattens each
 * action into a name-to-value map whose keys depend on the action's kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing {
	/// <summary>
	/// Pushes the client's state and links to one UI connection through the contract sender:
	/// setModel on every state event of the status provider, storedSettings, webLink, and the
	/// samlLink of a sign-in this UI started (or of none).
	/// </summary>
	public class EmpowerOutgoingContractLogic : IDisposable {
		private readonly StatusProvider _statusProvider;
		private readonly EmpowerContractSender _contractSender;
		/// <summary>
		/// Identifies this UI connection. It is compared with the instance of a SAML link to decide
		/// whether that link belongs to this connection.
		/// </summary>
		private readonly Guid _sessionGuid;
		/// <summary>
		/// Guards only setModel sends; stored settings and links are sent without it.
		/// </summary>
		private readonly object _sendLock = new();

		public EmpowerOutgoingContractLogic(StatusProvider statusProvider, EmpowerContractSender contractSender, Guid sessionGuid) {
			_statusProvider = statusProvider;
			_contractSender = contractSender;
			_sessionGuid = sessionGuid;
			// Three events all lead to a full model rebuild, so any one of them refreshes
			// everything the UI shows.
			_statusProvider.OnSendCurrentState += SendSetModel;
			_statusProvider.OnWebStatusUpdated += SendSetModel;
			_statusProvider.OnCleanUpState += SendSetModel;
			_statusProvider.OnSendStoredSettings += SendStoredSettings;
			_statusProvider.OnSendWeblink += SendWeblink;
			_statusProvider.OnSendSamlLink += SendSamlLink;
		}

		private void SendSetModel() {
			try {
				// Built and sent under one lock, so the UI gets the models in the order they were built.
				lock (_sendLock) {
					_contractSender.SendSetModel(BuildModel(_statusProvider));
				}
			}
			catch (Exception e) {
				// Caught and logged so that a failing build does not throw back into the status
				// provider while it raises its event. That one update is simply not sent.
				Log.Error($"Building the UI model failed: {e}");
			}
		}

		/// <summary>
		/// Has no lock and no try, so an exception from the sender here reaches whoever raised the
		/// event.
		/// </summary>
		private void SendStoredSettings(string blob) => _contractSender.SendStoredSettings(new StoredSettingsContract { Blob = blob });

		private void SendWeblink(string url) => _contractSender.SendWeblink(new WeblinkContract { Url = url });

		private void SendSamlLink(string url, Guid? instance) {
			// A null instance sends the link to every connection; otherwise only the connection
			// whose guid matches sends it. For example, a sign-in started from connection A sends
			// its link to A and not to B.
			if (instance == null || instance == _sessionGuid) {
				_contractSender.SendSamlLink(new WeblinkContract { Url = url });
			}
		}

		public static SetModelContract BuildModel(StatusProvider sp) {
			var setup = sp.AppSettings.Setup;
			var settings = sp.AppSettings;
			// Read and then cleared at once, so only one model reports the completed failover. If
			// several connections build from one status provider, only the first build after the
			// failover sees true.
			var failoverCompleted = sp.CollectiveFailoverJustCompleted;
			if (failoverCompleted) {
				sp.ClearCollectiveFailoverJustCompleted();
			}

			// Everything is read from the provider at this moment. Profiles is copied with ToList,
			// while null parts such as SelectedProfile, Apps or Session stay null.
			return new SetModelContract {
				View = sp.GetView(),
				ConnectionStatus = sp.ConnectionStatus,
				Suspended = sp.Suspended,
				Setup = new SetupModelContract {
					Loading = setup.SetupIsLoading,
					UserApproval = setup.UserApproval,
					Created = setup.Created,
					ErrorMessage = setup.ErrorMessage,
					AreScriptsDisabled = setup.AreScriptsDisabled,
					Profiles = setup.ProfileContracts?.ToList(),
					SelectedProfile = setup.SelectedProfile?.CreateOutgoingContract(),
					ProfileSelectionOngoing = sp.ProfileSelectionOngoing,
					LastProfileSwitch = settings.LastProfileSwitch,
					ProfilesControlledByAdminCollectives = sp.ProfilesControlledByAdminCollectives,
					IsSessionFallback = sp.IsSessionFallback(),
					CurrentCollective = sp.CurrentCollective,
					CollectiveFailoverCompleted = failoverCompleted
				},
				Settings = new SettingsModelContract {
					AutoStart = settings.AutoStart,
					AutoSaml = settings.AutoSaml,
					PinCaching = settings.PinCaching,
					NoIntroMessage = settings.NoIntroMessage,
					ClientType = settings.ClientType,
					IsMultiUser = settings.IsMultiUser,
					IsWeb = settings.ClientType == ClientType.Web,
					BrowserHost = settings.BrowserHost,
					Locale = Resources.I18NHelper.Locale
				},
				Update = new UpdateModelContract {
					HasPendingVersionUpdate = settings.UpdateClientData.HasPendingVersionUpdate,
					IsClientUpdating = settings.UpdateClientData.IsClientUpdating,
					IsDownloading = settings.UpdateClientData.IsDownloading,
					HasError = settings.UpdateClientData.HasError,
					ErrorMessage = settings.UpdateClientData.ErrorMessage,
					IsUpgradableGnomeSoftware = settings.UpdateClientData.IsUpgradableGnomeSoftware,
					UpdateLink = settings.UpdateClientData.UpdateLink
				},
				HasPendingVersionUpdate = sp.HasPendingVersionUpdate,
				ClientSettings = UiControllerSettingsContract.FromControllerSettings(sp.ClientSettings),
				HelpUrl = sp.HelpUrl,
				Actions = sp.GetPendingConsumerActions().Select(BuildAction).ToList(),
				Apps = sp.AppShortcutStore?.GetShortcuts(),
				Session = sp.SessionDetailsHandler?.SessionDetails
			};
		}

		/// <summary>
		/// The fields the UI shows for one action. Passwords and pins are never sent.
		/// </summary>
		private static Dictionary<string, object> BuildAction(IAction action) {
			// Keys every action has. errorMessage is either null or an object with message and
			// code, so the UI never gets a bare string there.
			var fields = new Dictionary<string, object> {
				["groupIds"] = action.GroupIds,
				["state"] = action.State.ToString(),
				["errorMessage"] = action.ErrorMessage == null ? null : new { message = action.ErrorMessage.Message, code = action.ErrorMessage.Code }
			};
			// Only processing actions get this key; for other actions the UI finds it absent
			// rather than false.
			if (action is IProcessingAction processing) {
				fields["processing"] = processing.Processing;
			}

			// The first matching case wins. Any IUserAction is handled here even if it is also one
			// of the login kinds below, and anything that matches no case gets its class name as
			// type.
			switch (action) {
				case IUserAction user:
					fields["id"] = user.Id;
					fields["type"] = user.Type;
					fields["message"] = user.Message;
					fields["source"] = user.Source;
					fields["showFullscreen"] = user.ShowFullscreen;
					fields["dismissable"] = user.Dismissable;
					fields["cancelable"] = user.Cancelable;
					fields["textNegative"] = user.TextNegative;
					fields["showSuccessfulCheck"] = user.ShowSuccessfulCheck;
					fields["notSupported"] = user.NotSupported;
					fields["prioritized"] = user.Prioritized;
					// The fields of the prompt's own kind.
					switch (user) {
						// Again the first match wins, so a prompt that is more than one of these
						// kinds gets only the first kind's fields.
						case EnterPasswordExternalAction external:
							fields["name"] = external.Name;
							break;
						case MessageOfTheDayAction motd:
							fields["collective"] = motd.Collective;
							break;
						case PasswordExpirationAction expiration:
							fields["expires"] = expiration.Expires;
							break;
						case ReasonAction reason:
							fields["displayName"] = reason.DisplayName;
							break;
						case OtpAction otp:
							fields["initializing"] = otp.Initializing;
							fields["push"] = otp.IsPush;
							// True only when a push task exists and has neither been canceled nor
							// produced a result. A null PushTask fails the pattern and gives
							// false.
							fields["waitingPush"] = otp.PushTask is { Canceled: false, HasResult: false };
							fields["fido2"] = otp.IsFido2;
							fields["fido2PinRequired"] = otp.Fido2PinRequired;
							fields["timeout"] = otp.Timeout;
							fields["extraErrorMessage"] = otp.ExtraErrorMessage?.Message;
							break;
					}
					break;
				case CredentialsLoginAction credentials:
					fields["type"] = "loginCredentials";
					fields["username"] = credentials.Username;
					break;
				case CertificateLoginAction certificate:
					fields["type"] = "loginCertificate";
					// Only certificate ids go out. A null list stays null, and an empty one
					// becomes an empty list.
					fields["certificates"] = certificate.Certificates?.Select(c => c.Id).ToList();
					fields["selectedCertificate"] = certificate.SelectedCertificate?.Id;
					fields["usePinCaching"] = certificate.UsePinCaching;
					fields["showPinUi"] = certificate.ShowPinUi;
					fields["cancelPinUi"] = certificate.CancelPinUi;
					break;
				case ExternalLoginAction externalLogin:
					fields["type"] = "loginExternal";
					fields["provider"] = externalLogin.Provider;
					fields["username"] = externalLogin.Username;
					fields["loginInProgress"] = externalLogin.LoginInProgress;
					break;
				case OnBoardingOtpAction otp:
					fields["type"] = "loginOnBoardingOtp";
					fields["message"] = otp.Message;
					fields["secret"] = otp.Secret;
					fields["barcode"] = otp.Barcode;
					fields["otpAuthUrl"] = otp.OtpAuthUrl;
					fields["inputType"] = otp.InputType;
					fields["push"] = otp.Push;
					fields["fido2"] = otp.FIDO2;
					fields["fido2PinRequired"] = otp.FIDO2PinRequired;
					fields["notSupported"] = otp.NotSupported;
					fields["waitingPush"] = otp.WaitingPush;
					fields["username"] = otp.Username;
					fields["extraErrorMessage"] = otp.ExtraErrorMessage?.Message;
					break;
				default:
					// Uses the runtime class name, so renaming a class changes the type the UI
					// sees.
					fields["type"] = action.GetType().Name;
					break;
			}

			// Added after the switch, so these keys sit alongside whatever kind-specific fields
			// were set.
			if (action is ILoginAction login) {
				fields["authenticating"] = login.Authenticating;
				fields["logoutErrorMessage"] = login.LogoutErrorMessage?.Message;
			}
			if (action is IAuthenticationsAction authentication) {
				fields["rememberMe"] = authentication.RememberMe;
				fields["useStoredCredentials"] = authentication.UseStoredCredentials;
				fields["autoLoginOngoing"] = authentication.AutoLoginOngoing;
			}
			return fields;
		}

		/// <summary>
		/// Removes the same six handlers the constructor added. Without this, the status provider
		/// keeps this object reachable and its handlers keep running.
		/// </summary>
		public void Dispose() {
			_statusProvider.OnSendCurrentState -= SendSetModel;
			_statusProvider.OnWebStatusUpdated -= SendSetModel;
			_statusProvider.OnCleanUpState -= SendSetModel;
			_statusProvider.OnSendStoredSettings -= SendStoredSettings;
			_statusProvider.OnSendWeblink -= SendWeblink;
			_statusProvider.OnSendSamlLink -= SendSamlLink;
		}
	}
}
