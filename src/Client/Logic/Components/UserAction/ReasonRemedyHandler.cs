/*
 * Asks the user for a reason and records it as a device claim. ConsumeAsync builds a ReasonAction
 * carrying the remedy's claim suffix and display name. ProcessAsync re-prompts while the reason is
 * empty; otherwise it adds the claim through IDeviceClaimsHandler under that suffix and shows the
 * success check.
 */
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction;

public class ReasonRemedyHandler : UserActionLifeCycleHandler
{
    private readonly IDeviceClaimsHandler _claimsHandler;

    public ReasonRemedyHandler(UserActionLifeCycleLogic logic, IDeviceClaimsHandler claimsHandler) : base(logic)
    {
        _claimsHandler = claimsHandler;
    }

    public override async Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is not RemedyReason remedyReason)
        {
            return;
        }

        var remedyProperties = remedyReason.RemedyProperties;

        var reasonAction = new ReasonAction(
            remedyReason.ActionIdentifier,
            remedyProperties.ClaimSuffix,
            remedyReason.Message,
            remedyProperties.DisplayName,
            remedyReason.GroupId);

        await RequestActionAsync(reasonAction, props)
            .ConfigureAwait(false);
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is not ReasonAction reasonAction)
        {
            return;
        }
        
        // A null or empty reason re-prompts without an error message. A whitespace-only reason
        // passes this check.
        if (string.IsNullOrEmpty(reasonAction.Reason))
        {
            await Logic.RequestNewInputAsync(reasonAction)
                .ConfigureAwait(false);
        }
        else
        {
            _claimsHandler.AddReasonClaim(reasonAction.ClaimsSuffix, reasonAction.Reason);
            await ShowSuccessfulFeedbackAsync(action)
                .ConfigureAwait(false);
        }
    }
}
