/*
 * Immutable result of a login step: the next LoginState plus an optional error message, null by
 * default.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler;

public class LoginHandlerResult(LoginState loginState, ErrorMessage? errorMessage = null)
{
    public LoginState LoginState { get; } = loginState;
    public ErrorMessage? ErrorMessage { get; } = errorMessage;
}
