using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Extensions;

public static class ActionExtensions
{
    /// <summary>
    /// The first login action among the given actions, or null.
    /// </summary>
    public static ILoginAction FindFirstLoginAction(this IEnumerable<IAction> actions)
    {
        return actions?.OfType<ILoginAction>().FirstOrDefault();
    }

    /// <summary>
    /// Sets AutoLoginOngoing on login actions that can log in automatically; others are left alone.
    /// </summary>
    public static void SetAutoLoginOngoingIfApplicable(this ILoginAction action, bool autoLoginOngoing)
    {
        if (action is IAuthenticationsAction authenticationsAction)
        {
            authenticationsAction.AutoLoginOngoing = autoLoginOngoing;
        }
    }
}
