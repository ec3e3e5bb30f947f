using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// On-boarding login action types are used when the user enters the username to
/// login to a site that has not completed the on-boarding process.
/// Username and password (and in some cases 2FA) information is collected in the on-boarding process.
/// </summary>
public abstract class OnboardingLoginAction : LoginAction
{
    /// <summary>
    /// Onboarding cannot be completed from configuration, so this override replaces the base
    /// exception with an onboarding-specific one.
    /// </summary>
    public override Task ServiceResponseAsync(IConfiguratorManager configurationManager)
    {
        throw new OnboardingProviderNotSupportedException("On-boarding with two-factor authentication is not supported");
    }
}
