using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// What the UI reads from an action center: the pending actions and the events that tell it
    /// to refresh. StatusProvider and ActionCenter both offer it.
    /// </summary>
    public interface IActionCenterConsumer
    {
        event Func<Task> OnPendingConsumerActionsUpdatedAsync;
        event WeblinkActivatedDelegate OnSendWeblink;
        event SamlLinkDelegate OnSendSamlLink;
        event SendCurrentStateDelegate OnSendCurrentState;

        List<IAction> GetPendingConsumerActions();
        IUserAction GetUserActionFromId(string id);
        void SendCurrentState();
    }

    /// <summary>
    /// The calls the UI makes on the action center of the current session.
    /// </summary>
    public interface IActionCenterSession : IActionCenterConsumer
    {
        Task ActivateActionAsync(string id);
        Task DeactivateActionAsync(string id);
        Task CancelAutoLoginAsync();
        Task ConfirmMessageOfTheDayAsync(string id, bool hideMessage);
        void SendWeblink(string url);
        void SendSamlLink(string url, Guid? liveAppInstance);
    }

    /// <summary>
    /// The action center of one session, as its login and session logic use it.
    /// </summary>
    public interface IActionCenter : IActionCenterSession, IAppLauncher
    {
        AppShortcutStore AppShortcutStore { get; set; }

        event Func<Task> OnAutoLoginCancelledAsync;
        event Func<string, string, bool, Task> OnAppShortcutLaunchedAsync;
        event MessageOfTheDayConfirmedDelegate OnMessageOfTheDayConfirmed;

        Task CleanUpAsync();
        Task RequestNewInputAsync(IAction action);
        Task RemoveRequestAsync(IAction action, bool silent = false);
        void ResetLoginActionProcessing();
    }

    /// <summary>
    /// Opens app shortcuts for the platform. HandleUrl tells whether the url was handled.
    /// </summary>
    public interface IShortcutHandler
    {
        event WeblinkActivatedDelegate WeblinkActivated;
        bool HandleUrl(string uri);
    }

    /// <summary>
    /// Default shortcut handler of AppConfiguration, used until a platform sets its own.
    /// </summary>
    public class DummyShortcutHandler : IShortcutHandler
    {
        public event WeblinkActivatedDelegate WeblinkActivated;

        public bool HandleUrl(string uri)
        {
            // Web links are handed to the UI to open; any other shortcut is not handled here.
            if (Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps))
            {
                WeblinkActivated?.Invoke(uri);
                return true;
            }

            return false;
        }
    }
}
