/*
 * Turns a RemedyDisplayMessage consumable into a DisplayMessageAction request that carries its
 * identifier, message and group id. Once that action is processed it is removed from the lifecycle
 * logic, so the message is shown once and then dropped. Other consumables and actions are ignored.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction
{
    public class DisplayMessageRemedyHandler : UserActionLifeCycleHandler
    {
        public DisplayMessageRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }
        
        public override async Task ConsumeAsync(IConsumable action, ConsumableProperties props)
        {
            if (action is RemedyDisplayMessage remedy)
            {
                var userAction = new DisplayMessageAction(remedy.ActionIdentifier, remedy.Message, remedy.GroupId);

                await RequestActionAsync(userAction, props).ConfigureAwait(false);
            }
        }

        public override async Task ProcessAsync(IUserAction action)
        {
            if(action is DisplayMessageAction)
            {
                // Processing only acknowledges the message: the request is removed with no other
                // work.
                await Logic.RemoveRequestAsync(action);
            }
        }
    }
}
