using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The controller's message of the day for one collective.
/// </summary>
public class MotdConsumable : IConsumable
{
    private MotdConsumable(string collective, string message, bool showFullscreen)
    {
        Collective = collective;
        Message = message;
        ShowFullscreen = showFullscreen;
    }

    public string Collective { get; }
    public string Message { get; }
    public bool ShowFullscreen { get; }

    public static MotdConsumable GetFullScreen(string collective, string message)
    {
        return new MotdConsumable(collective, message, true);
    }
}

/// <summary>
/// The controller's warning that the user's password expires soon.
/// </summary>
public class PasswordWarningConsumable : IConsumable
{
    public PasswordWarningConsumable(string message, DateTime expires)
    {
        Message = message;
        Expires = expires;
    }

    public string Message { get; }
    public DateTime Expires { get; }
}

/// <summary>
/// A claims token update that needs a second factor, with what to do on each outcome.
/// </summary>
public class RenewalMfaConsumable : IConsumable
{
    public RenewalMfaConsumable(string message, Func<PostAuthenticationResponse, Task> doneAsync,
        System.Action needNewCredentials, System.Action logoutOnInitializeFailed, Func<Task> triggerCollectiveFailoverAsync)
    {
        Message = message;
        DoneAsync = doneAsync;
        NeedNewCredentials = needNewCredentials;
        LogoutOnInitializeFailed = logoutOnInitializeFailed;
        TriggerCollectiveFailoverAsync = triggerCollectiveFailoverAsync;
    }

    public string Message { get; }
    public Func<PostAuthenticationResponse, Task> DoneAsync { get; }
    public System.Action NeedNewCredentials { get; }
    public System.Action LogoutOnInitializeFailed { get; }
    public Func<Task> TriggerCollectiveFailoverAsync { get; }
}

/// <summary>
/// A token renewal that needs the user; Done is called once the user has answered.
/// </summary>
public class TokenRenewalConsumable : IConsumable
{
    public TokenRenewalConsumable(System.Action done)
    {
        Done = done;
    }

    public System.Action Done { get; }
}

/// <summary>
/// A profile configuration update waiting for the user's confirmation.
/// </summary>
public class ProfileConfigurationUpdateConsumable : IConsumable
{
    private readonly Func<Task> _applyProfileConfiguration;

    public ProfileConfigurationUpdateConsumable(Func<Task> applyProfileConfiguration)
    {
        _applyProfileConfiguration = applyProfileConfiguration;
    }

    public Task ApplyProfileConfigurationAsync()
    {
        return _applyProfileConfiguration();
    }
}

/// <summary>
/// A shortcut the client could not open, with the source it came from.
/// </summary>
public class UnsupportedShortcutConsumable : IConsumable
{
    public UnsupportedShortcutConsumable(string source)
    {
        Source = source;
    }

    public string Source { get; }
}
