/*
 * Keeps the client's list of pending actions and connects them to the UI consumer. Requests are
 * added, activated, deactivated, cancelled or removed by id. Cleanup, new requests and removals
 * that are not silent raise OnPendingConsumerActionsUpdatedAsync, and the consumer then reads a
 * copy through GetPendingConsumerActions. Deactivation, cancellation and setting AppShortcutStore
 * raise OnSendCurrentState. App launches go through the injected shortcut handler, whose weblink
 * events are forwarded as OnSendWeblink.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Ui
{
	public class ActionCenter : IActionCenter, IActionCenterSession, IActionCenterConsumer, IAppLauncher
	{
		/// <summary>
		/// Holds both plain actions and IUserAction instances; only the user actions can be found
		/// by Id.
		/// </summary>
		private readonly List<IAction> _actions;
		private readonly IShortcutHandler _shortcutHandler;
		private AppShortcutStore _appShortcutStore;

		public event Func<string, string, bool, Task> OnAppShortcutLaunchedAsync;
		public event Func<Task> OnPendingConsumerActionsUpdatedAsync;
		public event AppTriggeredDelegate OnAppTriggered;
		public event AppCancelledDelegate OnAppCancelled;
		public event WeblinkActivatedDelegate OnSendWeblink;
		public event SamlLinkDelegate OnSendSamlLink;
		public event SendCurrentStateDelegate OnSendCurrentState;
		public event Func<Task> OnAutoLoginCancelledAsync;
		public event MessageOfTheDayConfirmedDelegate OnMessageOfTheDayConfirmed;

		public AppShortcutStore AppShortcutStore
		{
			get => _appShortcutStore;
			set
			{
				_appShortcutStore = value;
				// Raised after the assignment so listeners already see the new store.
				SendCurrentState();
			}
		}

		/// <summary>
		/// The Client needs a special kind of Action-Handler that can include and manage threats, user-inputs and much more.
		/// </summary>
		public ActionCenter(IShortcutHandler shortcutHandler)
		{
			_actions = new List<IAction>();
			_appShortcutStore = new AppShortcutStore();
			_shortcutHandler = shortcutHandler;
			_shortcutHandler.WeblinkActivated += SendWeblink;
		}

		/// <summary>
		/// Cancel all running actions and empty our collection.
		/// </summary>
		public async Task CleanUpAsync()
		{
			// Iterates a copy because the list may change while each stop is awaited.
			foreach (var action in _actions.ToList())
			{
				if (action is OtpAction otp)
				{
					await otp.StopTaskAsync().ConfigureAwait(false);
				}
			}

			// Cleared only after every OtpAction has been stopped.
			_actions.Clear();
			_appShortcutStore.Clear();

			await NotifyOnPendingConsumerActionsUpdatedAsync().ConfigureAwait(false);
		}

		public async Task LaunchAsync(string uri, string source)
		{
			Log.Info($"Launching App with URL '{uri}'");
			var handled = _shortcutHandler.HandleUrl(uri);

			// The handled flag is passed on even when the handler rejected the URL, so listeners
			// can react to failed launches.
			await AsyncEvent.InvokeAsync(OnAppShortcutLaunchedAsync, uri, source, handled).ConfigureAwait(false);
		}

		public void AppTriggered(string id)
		{
			OnAppTriggered?.Invoke(id);
		}

		public async Task AppCancelledAsync(string id)
		{
			OnAppCancelled?.Invoke(id);

			// OnAppCancelled has already fired even when no user action has this id.
			if (GetUserActionFromId(id) is { } actionThatNeedsToBeCancelled)
			{
				await actionThatNeedsToBeCancelled.DeactivateAsync().ConfigureAwait(false);

				// A non-dismissable action stays in the list, deactivated.
				if (actionThatNeedsToBeCancelled.Dismissable)
				{
					await RemoveRequestAsync(actionThatNeedsToBeCancelled).ConfigureAwait(false);
				}

				SendCurrentState();
			}
		}

		public void SendWeblink(string url)
		{
			OnSendWeblink?.Invoke(url);
		}

		public void SendSamlLink(string url, Guid? liveAppInstance)
		{
			OnSendSamlLink?.Invoke(url, liveAppInstance);
		}

		public async Task ActivateActionAsync(string id)
		{
			if (GetUserActionFromId(id) is not { } actionThatNeedsToBeActivated)
			{
				Log.Debug($"Nothing to activate '{id}'.");
				return;
			}

			await actionThatNeedsToBeActivated.ActivateAsync().ConfigureAwait(false);
		}

		public async Task DeactivateActionAsync(string id)
		{
			if (GetUserActionFromId(id) is not { } actionThatNeedsToBeDeactivated)
			{
				Log.Debug($"Nothing to deactivate '{id}'.");
				return;
			}

			await actionThatNeedsToBeDeactivated.DeactivateAsync().ConfigureAwait(false);

			// Not-supported actions are removed here, and that removal also notifies the consumer.
			if (actionThatNeedsToBeDeactivated.NotSupported)
			{
				// remove not supported action when deactivated
				await RemoveRequestAsync(actionThatNeedsToBeDeactivated).ConfigureAwait(false);
			}

			SendCurrentState();
		}

		public IUserAction GetUserActionFromId(string id)
		{
			var userActions = _actions.Where(action => action is IUserAction);
			// Returns the first match, or null; actions that are not IUserAction never match.
			return userActions.Cast<IUserAction>().FirstOrDefault(ua => ua.Id == id);
		}

		public List<IAction> GetPendingConsumerActions()
		{
			Log.Trace("Retrieve pending consumer actions");
			// Returns a copy so callers cannot change the internal list.
			return _actions.ToList();
		}

		public async Task RequestNewInputAsync(IAction action)
		{
			// AddAction may merge the action's group ids into an existing user action instead of
			// adding it.
			if (!ActionAlreadyExist(action))
			{
				AddAction(action);
			}

			Log.Debug($"Request new input for '{action.PrintClassName()}'");
			// The consumer is notified only after the action's user input has been awaited.
			await action.WaitForUserInputAsync().ConfigureAwait(false);

			await NotifyActionUpdatedAsync(action).ConfigureAwait(false);
		}

		/// <summary>
		/// Remove a request. This will end the task and remove it from the collection gracefully.
		/// </summary>
		public async Task RemoveRequestAsync(IAction action, bool silent = false)
		{
			if (Log.IsDebugEnabled)
			{
				var silentText = silent ? "silently" : "";
				Log.Debug($"RemoveRequest '{action.PrintClassName()}' {silentText}");
			}

			if (!ActionAlreadyExist(action))
			{
				Log.Debug("Action could not be found");
				return;
			}

			try
			{
				// Find in group and remove
				List<IAction> removeInGroup = new();

				// Every action that shares any group id with this one is removed. For example,
				// removing an action in group {A} also removes X{A,B} but keeps Y{B}. Duplicate
				// entries are harmless because a second Remove just returns false.
				foreach (var groupId in action.GroupIds)
				{
					removeInGroup.AddRange(_actions.Where(a => a.GroupIds.Contains(groupId)).Distinct());
				}

				// remove from _actions list
				foreach (var inGroup in removeInGroup)
				{
					_actions.Remove(inGroup);
				}

				// Covers actions with no group ids, which the group loop never reaches.
				_actions.Remove(action);
			}
			catch (ArgumentOutOfRangeException)
			{
				Log.Warn("Action already removed.");
				return;
			}

			// FinishAsync runs only for actions that were in the list and are now removed.
			await action.FinishAsync().ConfigureAwait(false);

			if (!silent)
			{
				await NotifyActionUpdatedAsync(action).ConfigureAwait(false);
			}
		}

		private void AddAction(IAction action)
		{
			// A user action with group ids whose Id is already present is merged, not added. For
			// example, an existing {A} plus a new {A,B} leaves one action with groups {A,B}.
			if (action is IUserAction ua
				&& ua.GroupIds.Count > 0)
			{
				IUserAction existingAction = GetUserActionFromId(ua.Id);
				if (existingAction != null)
				{
					ua.GroupIds.ForEach(e =>
					{
						if (!existingAction.GroupIds.Contains(e))
						{
							existingAction.GroupIds.Add(e);
						}
					});

					return;
				}
			}

			_actions.Add(action);
		}

		private bool ActionAlreadyExist(IAction action)
		{
			// Without group ids, presence is decided by the list's Equals lookup alone.
			if (action.GroupIds.Count == 0)
			{
				return _actions.Contains(action);
			}

			var result = _actions.Find(a => a.Equals(action));
			if (result == null)
			{
				return false;
			}

			// If an equal action is found but its GroupIds does not equal this one's, it counts as
			// absent, so RequestNewInputAsync passes it to AddAction.
			return action.GroupIds.Equals(result.GroupIds);
		}


		public void SendCurrentState()
		{
			OnSendCurrentState?.Invoke();
		}

		public async Task CancelAutoLoginAsync()
		{
			// Clears both flags on every AuthenticationLoginAction before listeners are told that
			// auto-login was cancelled.
			foreach (var action in _actions.ToList())
			{
				if (action is AuthenticationLoginAction alAction)
				{
					alAction.AutoLoginOngoing = false;
					alAction.Processing = false;
				}
			}

			await AsyncEvent.InvokeAsync(OnAutoLoginCancelledAsync).ConfigureAwait(false);
		}

		public void ResetLoginActionProcessing()
		{
			foreach (var action in _actions.ToList())
			{
				if (action is LoginAction loginAction && loginAction.Processing)
				{
					loginAction.Processing = false;
				}
			}
		}
		
		public async Task ConfirmMessageOfTheDayAsync(string id, bool hideMessage)
		{
			// Only MessageOfTheDayAction ids are handled. The message is removed even when
			// hideMessage is false, and only the hide choice is reported.
			if (GetUserActionFromId(id) is MessageOfTheDayAction action)
			{
				await RemoveRequestAsync(action).ConfigureAwait(false);
				if (hideMessage)
				{
					OnMessageOfTheDayConfirmed?.Invoke(action.Collective, action.Message);
				}
			}
		}

		/// <summary>
		/// Notify current changes
		/// </summary>
		private async Task NotifyActionUpdatedAsync(IAction action)
		{
			// A null action produces no notification.
			if (action != null)
			{
				await NotifyOnPendingConsumerActionsUpdatedAsync()
					.ConfigureAwait(false);
			}
		}

		private async Task NotifyOnPendingConsumerActionsUpdatedAsync()
		{
			Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
			await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);
		}
	}
}
