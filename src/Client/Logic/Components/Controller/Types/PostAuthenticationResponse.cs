using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// What an authentication leaves for the caller to show after the tokens are stored.
/// </summary>
public class PostAuthenticationResponse
{
    public PasswordWarningContract PasswordWarning { get; set; }
}
