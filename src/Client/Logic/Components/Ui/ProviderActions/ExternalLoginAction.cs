/*
 * Login state for an external provider: progress flag, username, provider name, user switching and
 * an optional Guid instance.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class ExternalLoginAction : AuthenticationLoginAction
{
    public bool LoginInProgress { get; set; }
    public string Username { get; set; }
    public string Provider { get; set; }
    public bool SwitchUser { get; set; }
    public Guid? LiveAppInstance { get; set; }
}
