using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// A login step as the login logic drives it: automatic login, interactive start, processing of
/// the user's input.
/// </summary>
public interface ILoginHandler : IAsyncDisposable
{
    Task<(bool, LoginHandlerResult)> AutoLoginAsync(bool allowAutoLogin);

    Task<LoginHandlerResult> StartAsync();

    Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null);

    Task<LoginHandlerResult> ProcessAsync();
}

/// <summary>
/// Where a login stands after a handler cycle.
/// </summary>
public enum LoginState
{
    Login,
    LoggingIn,
    NeedsProcessing,
    OnBoardingOtp,
    Setup
}
