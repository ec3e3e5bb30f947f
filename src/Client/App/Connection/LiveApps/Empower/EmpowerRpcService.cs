/*
 * Exposes the client's UI-facing operations as StreamJsonRpc methods. Each method packs its work
 * either into a contract-logic object or into a named delegate over the StatusProvider, and passes
 * it to EmpowerIncomingContractLogic, which produces the RpcResult. Three helpers first look up a
 * target and return an error code when it is missing or of the wrong type: RunOnActionCenter needs
 * the current session, RunOnUserAction a pending action by id, and RunOnLoginAction the pending
 * sign-in.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Cryptography;
using Shared.Extensions;
using StreamJsonRpc;
using RpcResult = Shared.Client.App.Connection.LiveApps.Empower.JsonRpc.EmpowerJsonRpcResult;
using ReturnCodes = Shared.Client.App.Connection.LiveApps.Empower.JsonRpc.EmpowerJsonRpcReturnCodes;

namespace Shared.Client.App.Connection.LiveApps.Empower {
	/// <summary>
	/// Target of the UI's JSON-RPC requests. The session guid marks which UI connection an external
	/// login came from; isWeb opens the calls only a web UI makes.
	/// Every request goes through the incoming contract logic, which turns any exception into an
	/// error result.
	/// </summary>
	public class EmpowerRpcService {
		/// <summary>
		/// With this flag, StreamJsonRpc deserializes the request's params object into the method's
		/// single parameter instead of matching named arguments to parameters.
		/// </summary>
		private const bool Single = true;
		private readonly StatusProvider _statusProvider;
		private readonly EmpowerIncomingContractLogic _incomingContractLogic;
		private readonly bool _isWeb;
		private readonly Guid _sessionGuid;

		public EmpowerRpcService(StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic, bool isWeb, Guid sessionGuid) {
			_statusProvider = statusProvider;
			_incomingContractLogic = incomingContractLogic;
			_isWeb = isWeb;
			_sessionGuid = sessionGuid;
		}

		/// <summary>
		/// The overloads differ only in how the work is given: a contract-logic object, or a named
		/// delegate that returns its own result.
		/// </summary>
		private Task<RpcResult> Run(IEmpowerContractLogic logic) => _incomingContractLogic.ProcessAsync(logic);

		private Task<RpcResult> Run(string name, Func<StatusProvider, Task<RpcResult>> logic) => _incomingContractLogic.ProcessAsync(name, logic);

		/// <summary>
		/// An action that returns normally counts as GeneralSuccess; one that throws is left to the
		/// contract logic.
		/// </summary>
		private Task<RpcResult> Run(string name, Action<StatusProvider> logic) =>
			_incomingContractLogic.ProcessAsync(name, sp => { logic(sp); return Task.FromResult(ReturnCodes.GeneralSuccess); });

		/// <summary>
		/// Runs logic on the action center of the current session; without a session it is an error.
		/// </summary>
		private Task<RpcResult> RunOnActionCenter(string name, Func<IActionCenter, Task> logic) =>
			Run(name, async sp => {
				// ActionCenter is null when there is no session; the pattern both tests for it and
				// captures it.
				if (sp.ActionCenter is not { } actionCenter)
					return RpcResult.CreateErrorWithCustomMessage("No session is current.");
				await logic(actionCenter).ConfigureAwait(false);
				return ReturnCodes.GeneralSuccess;
			});

		/// <summary>
		/// Runs logic on the pending user action with the id, if it has the type T.
		/// </summary>
		private Task<RpcResult> RunOnUserAction<T>(string name, string id, Func<T, Task> logic) where T : class =>
			Run(name, async sp => {
				// On failure, ValidateUserActionBase also supplies the error result, which is
				// returned unchanged.
				if (!EmpowerDefaultUserActionContractLogic.ValidateUserActionBase(id, sp, out var consumer, out var result))
					return result;
				// An action that is found but has another type gives NotSupported, for example
				// respondOtp with the id of a reason prompt.
				if (consumer is not T action)
					return ReturnCodes.NotSupported;
				await logic(action).ConfigureAwait(false);
				return ReturnCodes.GeneralSuccess;
			});

		/// <summary>
		/// Runs logic on the pending sign-in, if it has the type T.
		/// </summary>
		private Task<RpcResult> RunOnLoginAction<T>(string name, Func<T, Task> logic) where T : class, ILoginAction =>
			Run(name, async sp => {
				// If no sign-in is pending, or the pending one is not a T, the call returns
				// NoLoginAction. For example, loginCertificate fails this way while a credentials
				// sign-in waits.
				if (sp.GetPendingConsumerActions().FindFirstLoginAction() is not T action)
					return ReturnCodes.NoLoginAction;
				await logic(action).ConfigureAwait(false);
				return ReturnCodes.GeneralSuccess;
			});

		/// <summary>
		/// Ping bypasses the contract logic and always returns true, so it only shows that the
		/// connection answers.
		/// </summary>
		[JsonRpcMethod("ping")]
		public bool Ping() => true;

		[JsonRpcMethod("ready", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> ReadyAsync(ReadyParams readyParams = null) => Run("ready", sp => {
			// A ready request sent without params still proceeds, using default settings.
			readyParams ??= new ReadyParams();
			// Set before Ready: its OnReady starts the business logic, which may reach the sign-in
			// before Ready sets the flag itself.
			sp.ShouldAutoLogin = readyParams.AutoLogin;
			sp.Ready(readyParams);
		});

		[JsonRpcMethod("setAutoStart", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> SetAutoStartAsync(SetAutoStartContract contract) => Run(new SetAutoStartContractLogic(contract));

		[JsonRpcMethod("setAutoSaml", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> SetAutoSamlAsync(SetAutoSamlContract contract) => Run(new SetAutoSamlContractLogic(contract));

		[JsonRpcMethod("setPinCaching", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> SetPinCachingAsync(SetPinCachingContract contract) => Run(new SetPinCachingContractLogic(contract));

		[JsonRpcMethod("setNoIntroMessage", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> SetNoIntroMessageAsync(SetNoIntroMessageContract contract) => Run("setNoIntroMessage", sp => sp.SetNoIntroMessage(contract.NoIntroMessage));

		[JsonRpcMethod("setLocale", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> SetLocaleAsync(SetLocaleContract contract) => Run(new SetLocaleContractLogic(contract));

		[JsonRpcMethod("setSystemInformation", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> SetSystemInformationAsync(SetSystemInformationContract contract) => Run(new SetSystemInformationContractLogic(contract));

		[JsonRpcMethod("validateUrl", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> ValidateUrlAsync(UrlContract contract) => Run(new ValidateUrlContractLogic(contract));

		[JsonRpcMethod("setMimeUrl", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> SetMimeUrlAsync(UrlContract contract) => Run(new SetMimeUrlContractLogic(contract));

		[JsonRpcMethod("setProfile", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> SetProfileAsync(SetProfileContract contract) => Run(new SetProfileContractLogic(contract));

		[JsonRpcMethod("removeProfile", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> RemoveProfileAsync(SetProfileContract contract) => Run("removeProfile", async sp => {
			// Profiles are matched by ExtractedId, and an unknown id is reported as an error
			// rather than ignored.
			var profile = sp.SetupLogic.ListProfiles().FirstOrDefault(p => p.ExtractedId == contract.Profile);
			if (profile == null)
				return RpcResult.CreateErrorWithCustomMessage("No profile has this id.");
			await sp.SetupLogic.RemoveProfileAsync(profile).ConfigureAwait(false);
			return ReturnCodes.GeneralSuccess;
		});

		[JsonRpcMethod("clearProfiles")]
		public Task<RpcResult> ClearProfilesAsync() => Run("clearProfiles", sp => sp.ClearProfiles());

		[JsonRpcMethod("abortProfileSelection")]
		public Task<RpcResult> AbortProfileSelectionAsync() => Run("abortProfileSelection", sp => sp.AbortProfileSelection());

		[JsonRpcMethod("verifyUserApproval", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> VerifyUserApprovalAsync(VerifyUserApprovalContract contract = null) => Run(new VerifyUserApprovalContractLogic(contract ?? new VerifyUserApprovalContract()));

		[JsonRpcMethod("logout", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> LogoutAsync(LogoutContract contract = null) => Run("logout", sp => sp.Logout(contract?.ClearCredentials ?? false));

		[JsonRpcMethod("suspend")]
		public Task<RpcResult> SuspendAsync() => Run("suspend", async sp => { await sp.SuspendAsync().ConfigureAwait(false); return ReturnCodes.GeneralSuccess; });

		[JsonRpcMethod("resume")]
		public Task<RpcResult> ResumeAsync() => Run("resume", sp => sp.Resume());

		[JsonRpcMethod("shutdown")]
		public Task<RpcResult> ShutdownAsync() => Run("shutdown", sp => sp.Shutdown());

		[JsonRpcMethod("saveLogs")]
		public Task<RpcResult> SaveLogsAsync() => Run("saveLogs", async sp => RpcResult.CreateResult(await sp.SaveLogsAsync().ConfigureAwait(false)));

		[JsonRpcMethod("startUpdating")]
		public Task<RpcResult> StartUpdatingAsync() => Run("startUpdating", async sp => {
			var (success, error) = await sp.StartUpdatingAsync().ConfigureAwait(false);
			// A failure that carries no error object gives an error with a null message.
			return success ? ReturnCodes.GeneralSuccess : RpcResult.CreateErrorWithCustomMessage(error?.Message);
		});

		[JsonRpcMethod("portalIntroductionShown")]
		public Task<RpcResult> PortalIntroductionShownAsync() => Run("portalIntroductionShown", sp => sp.PortalIntroductionShown());

		[JsonRpcMethod("wipeData")]
		public Task<RpcResult> WipeDataAsync() => Run("wipeData", sp => sp.WipeData());

		[JsonRpcMethod("cancelAutoLogin")]
		public Task<RpcResult> CancelAutoLoginAsync() => RunOnActionCenter("cancelAutoLogin", ac => ac.CancelAutoLoginAsync());

		[JsonRpcMethod("launchApp", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> LaunchAppAsync(LaunchAppContract contract) => RunOnActionCenter("launchApp", ac => ac.LaunchAsync(contract.Uri, contract.Source));

		[JsonRpcMethod("appTriggered", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> AppTriggeredAsync(RespondGenericContract contract) => RunOnActionCenter("appTriggered", ac => { ac.AppTriggered(contract.Id); return Task.CompletedTask; });

		[JsonRpcMethod("appCancelled", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> AppCancelledAsync(RespondGenericContract contract) => RunOnActionCenter("appCancelled", ac => ac.AppCancelledAsync(contract.Id));

		[JsonRpcMethod("activateUserAction", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> ActivateUserActionAsync(RespondGenericContract contract) => RunOnActionCenter("activateUserAction", ac => ac.ActivateActionAsync(contract.Id));

		[JsonRpcMethod("deactivateUserAction", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> DeactivateUserActionAsync(RespondGenericContract contract) => RunOnActionCenter("deactivateUserAction", ac => ac.DeactivateActionAsync(contract.Id));

		[JsonRpcMethod("confirmMessageOfTheDay", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> ConfirmMessageOfTheDayAsync(ConfirmMessageOfTheDayContract contract) => RunOnActionCenter("confirmMessageOfTheDay", ac => ac.ConfirmMessageOfTheDayAsync(contract.Id, contract.HideMessage));

		[JsonRpcMethod("respondUserAction", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> RespondUserActionAsync(RespondGenericContract contract) => Run(new EmpowerDefaultUserActionContractLogic(contract));

		[JsonRpcMethod("respondUserActionBack", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> RespondUserActionBackAsync(RespondGenericContract contract) => Run(new RespondUserActionBackLogic(contract));

		[JsonRpcMethod("cancelUserAction", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> CancelUserActionAsync(RespondGenericContract contract) => RunOnUserAction<IUserAction>("cancelUserAction", contract.Id, a => a.CancelAsync());

		[JsonRpcMethod("respondPassword", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> RespondPasswordAsync(RespondValueContract contract) => RunOnUserAction<UserAction>("respondPassword", contract.Id, a => {
			// UserAction covers many prompts, but only the two password prompts accept the value;
			// any other throws, so the call ends in an error and nothing is submitted.
			switch (a) {
				case EnterPasswordCredentialsAction enter: enter.Password = contract.Value; break;
				case RenewCredentialsAction renew: renew.Password = contract.Value; break;
				default: throw new NotSupportedException("This user action takes no password.");
			}
			// The action is submitted only after its value has been set.
			return a.SubmitAsync();
		});

		[JsonRpcMethod("respondPin", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> RespondPinAsync(RespondValueContract contract) => RunOnUserAction<UserAction>("respondPin", contract.Id, a => {
			// The same dispatch as respondPassword applies, but here only the two certificate-PIN
			// prompts accept the value.
			switch (a) {
				case EnterPasswordCertificatePinAction enter: enter.Pin = contract.Value; break;
				case RenewCertificatePinAction renew: renew.Pin = contract.Value; break;
				default: throw new NotSupportedException("This user action takes no pin.");
			}
			return a.SubmitAsync();
		});

		[JsonRpcMethod("respondReason", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> RespondReasonAsync(RespondValueContract contract) => RunOnUserAction<ReasonAction>("respondReason", contract.Id, a => {
			a.Reason = contract.Value;
			return a.SubmitAsync();
		});

		[JsonRpcMethod("respondOtp", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> RespondOtpAsync(RespondValueContract contract) => RunOnUserAction<OtpAction>("respondOtp", contract.Id, a => {
			a.Otp = contract.Value;
			// Fido2Pin is assigned even when the request leaves it null, which replaces any
			// earlier value.
			a.Fido2Pin = contract.Fido2Pin;
			return a.SubmitAsync();
		});

		[JsonRpcMethod("loginCredentials", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> LoginCredentialsAsync(LoginContract contract) => RunOnLoginAction<CredentialsLoginAction>("loginCredentials", a => {
			a.Username = contract.Username;
			// A missing password stays null; otherwise its UTF-8 bytes are placed in SecureBytes.
			a.Password = contract.Password == null ? null : new SecureBytes(Encoding.UTF8.GetBytes(contract.Password));
			a.RememberMe = contract.RememberMe;
			a.UseStoredCredentials = contract.UseStoredCredentials;
			return a.SubmitWithLinksAsync(contract.GoToLogin);
		});

		[JsonRpcMethod("loginCertificate", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> LoginCertificateAsync(LoginContract contract) => RunOnLoginAction<CertificateLoginAction>("loginCertificate", a => {
			a.SetCertificateThumbprint(contract.CertificateThumbprint);
			// A missing PIN stays null, because of the ?. operator.
			a.Pin = contract.Pin?.ToSecureString();
			// CancelPin is a separate flag, applied after the PIN has been set.
			if (contract.CancelPin)
				a.SetCancelPin();
			a.Refresh = contract.Refresh;
			a.RememberMe = contract.RememberMe;
			return a.SubmitWithLinksAsync(contract.GoToLogin);
		});

		[JsonRpcMethod("loginExternal", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> LoginExternalAsync(LoginContract contract) => RunOnLoginAction<ExternalLoginAction>("loginExternal", a => {
			a.SwitchUser = contract.SwitchUser;
			// The SAML link of this sign-in goes back to this UI only.
			a.LiveAppInstance = _sessionGuid;
			return a.SubmitWithLinksAsync(contract.GoToLogin);
		});

		[JsonRpcMethod("loginOnBoardingOtp", UseSingleObjectParameterDeserialization = Single)]
		public Task<RpcResult> LoginOnBoardingOtpAsync(LoginContract contract) => RunOnLoginAction<OnBoardingOtpAction>("loginOnBoardingOtp", a => {
			a.Otp = contract.Otp;
			a.Fido2Pin = contract.Fido2Pin;
			return a.SubmitWithLinksAsync(contract.GoToLogin);
		});

		[JsonRpcMethod("cancelLogin")]
		public Task<RpcResult> CancelLoginAsync() => RunOnLoginAction<ILoginAction>("cancelLogin", a => a.CancelAsync());
	}
}
