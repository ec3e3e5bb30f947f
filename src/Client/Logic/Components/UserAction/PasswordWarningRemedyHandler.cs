/*
 * Shows a password-expiry notice built from a PasswordWarningConsumable's message and expiry time,
 * and removes the notice as soon as the user submits it, with no further validation.
 */
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction;

public class PasswordWarningRemedyHandler : UserActionLifeCycleHandler
{
    public PasswordWarningRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    /// <summary>
    /// Other consumable types are ignored. If a notice with the same id is already active,
    /// RequestActionAsync only updates that notice.
    /// </summary>
    public override async Task ConsumeAsync(IConsumable blueprint, ConsumableProperties? props)
    {
        if (blueprint is not PasswordWarningConsumable passwordWarn)
        {
            return;
        }
        
        var userAction = new PasswordExpirationAction(passwordWarn.Message, passwordWarn.Expires);
        
        await RequestActionAsync(userAction, props)
            .ConfigureAwait(false);
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        // Any submission simply dismisses the notice.
        if (action is PasswordExpirationAction passwordExpirationAction)
        {
            await Logic.RemoveRequestAsync(passwordExpirationAction)
                .ConfigureAwait(false);
        }
    }
}
