/*
 * Shows a notice that a shortcut from the given source is unsupported. The notice is removed when
 * the user submits it or when it is deactivated.
 */
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction;

public class UnsupportedShortcutHandler: UserActionLifeCycleHandler
{
    public UnsupportedShortcutHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override async Task ConsumeAsync(IConsumable action, ConsumableProperties? props)
    {
        if (action is not UnsupportedShortcutConsumable unsupported)
        {
            return;
        }
        
        var userAction = new UnsupportedShortcutAction(unsupported.Source);
        // Deactivation also removes the notice. The handler is attached before the request, so it
        // is in place when the notice is first shown.
        userAction.OnDeactivateAsync += async () =>
        {
            await Logic.RemoveRequestAsync(userAction).ConfigureAwait(false);
        };
        
        await RequestActionAsync(userAction, props)
            .ConfigureAwait(false);
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is UnsupportedShortcutAction)
        {
            await Logic.RemoveRequestAsync(action)
                .ConfigureAwait(false);
        }
    }
}
