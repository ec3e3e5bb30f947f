/*
 * Mutable input for a login attempt, shared by LoginLogic and passed to its handler factory;
 * LoginLogic rewrites UseStoredCredentials before each new attempt.
 */
using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

public class LoginData
{
    public ControllerUrl ControllerUrl { get; init; }
    public IdentityProvider IdentityProvider { get; init; }
    public Toggle? ForceKeepMeSignedIn { get; set; }
    /// <summary>
    /// Get-only and created empty, so callers add items but never replace the list.
    /// </summary>
    public List<IConsumable> Consumables { get; } = [];
    public IOtpSeed OnBoardingOtpSeed { get; set; }
    public string OnBoardingOtpMessage { get; set; }
    public string OnBoardingUsername { get; set; }
    public bool UseStoredCredentials { get; set; }
}
