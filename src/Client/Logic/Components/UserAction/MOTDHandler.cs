/*
 * Turns message-of-the-day consumables into a MessageOfTheDayAction request. A message is skipped
 * if it matches the last one seen in this handler or is already confirmed in settings. A newer
 * message replaces any pending action with the same id, and processing the action simply removes
 * it.
 */
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    public class MOTDHandler : UserActionLifeCycleHandler
    {
        private readonly ISettingsManager _settingsManager;

        private string _lastMessage;
        
        public MOTDHandler(UserActionLifeCycleLogic logic, ISettingsManager settingsManager) : base(logic)
        {
            _settingsManager = settingsManager;
        }
        
        public override async Task ConsumeAsync(IConsumable action, ConsumableProperties props)
        {
            if (action is not MotdConsumable motd)
            {
                return;
            }

            // The in-memory comparison runs first, so a repeat of the last message never reaches
            // the settings lookup.
            if (motd.Message == _lastMessage || _settingsManager.IsConfirmedMessageOfTheDay(motd.Collective, motd.Message))
            {
                Log.Info("Motd already shown. Ignoring.");
                return;
            }

            var motdAction = new MessageOfTheDayAction(motd.Collective, motd.Message)
            {
                ShowFullscreen = motd.ShowFullscreen
            };

            // The earlier action with the same id is removed first, so at most one
            // message-of-the-day request is pending through this path.
            if (Logic.GetActionWithLock(motdAction.Id, out var prevMotd))
            {
                await Logic.RemoveRequestAsync(prevMotd).ConfigureAwait(false);
            }
            
            // The message is recorded even when empty. An empty message therefore clears the
            // pending one without requesting a new action, and a repeated empty message is then
            // ignored.
            _lastMessage = motd.Message;

            if (!string.IsNullOrEmpty(motd.Message))
            {
                await RequestActionAsync(motdAction, props).ConfigureAwait(false);
            }
        }

        public override async Task ProcessAsync(IUserAction action)
        {
            if (action is MessageOfTheDayAction)
            {
                await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
            }
        }
    }
}
