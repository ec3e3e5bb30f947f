namespace Shared.Client.Logic.IdentityProviders.Interfaces;

/// <summary>
/// An identity provider whose secrets the user may keep stored.
/// </summary>
public interface IRememberMe
{
    bool RememberMe { get; set; }
}

/// <summary>
/// A provider handler that can renew the token without asking the user.
/// </summary>
public interface IAutoAuth
{
    bool AutoAuth { get; }
}
