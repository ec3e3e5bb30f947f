using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Gets a new token of an identity provider: builds the prompts for a renewal or a remedy, or
/// runs the browser flow of SAML and OIDC.
/// </summary>
public class ProviderHandler
{
    public ProviderHandler(IdentityProvider provider)
    {
        Provider = provider;
    }

    public IdentityProvider Provider { get; }

    /// <summary>
    /// Starts getting a new token; onDone runs when it is there. True means the token was had at once.
    /// </summary>
    public virtual Task<bool> RenewTokenAsync(Func<Task> onDone, Guid? liveAppInstance = null, bool switchUser = false,
        bool autoLogin = false)
    {
        throw new NotImplementedException("Sign-in: identity providers, login handlers, provider handlers, second factor");
    }

    public virtual RenewUserAction CreateRenewAction()
    {
        throw new NotImplementedException("Sign-in: identity providers, login handlers, provider handlers, second factor");
    }

    public virtual IUserAction CreateEnterPasswordAction(string actionIdentifier, string message,
        RemedyProperties remedyProperties, string groupId)
    {
        throw new NotImplementedException("Sign-in: identity providers, login handlers, provider handlers, second factor");
    }

    public virtual void CleanUp()
    {
        throw new NotImplementedException("Sign-in: identity providers, login handlers, provider handlers, second factor");
    }
}

/// <summary>
/// Gets a SAML token through the browser.
/// </summary>
public class SamlHandler : ProviderHandler
{
    public SamlHandler(SamlProvider provider) : base(provider)
    {
    }

    /// <summary>
    /// Opens the sign-in page again for a browser flow that is already running.
    /// </summary>
    public void Retry(SamlProvider provider, Guid? liveAppInstance)
    {
        throw new NotImplementedException("Sign-in: identity providers, login handlers, provider handlers, second factor");
    }
}

/// <summary>
/// Gets OIDC tokens through the browser and a local callback.
/// </summary>
public class OidcHandler : ProviderHandler
{
    public OidcHandler(OidcProvider provider) : base(provider)
    {
    }

    /// <summary>
    /// Opens the sign-in page again for a browser flow that is already running.
    /// </summary>
    public void Retry(bool switchUser, Guid? liveAppInstance)
    {
        throw new NotImplementedException("Sign-in: identity providers, login handlers, provider handlers, second factor");
    }
}

/// <summary>
/// Makes the provider handler that fits an identity provider.
/// </summary>
public class ProviderHandlerFactory
{
    private readonly ISecureStorage _secureStorage;
    private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;
    private readonly AppSettings _appSettings;
    private readonly ISettingsManager _settingsManager;

    public ProviderHandlerFactory(ISecureStorage secureStorage, ExternalAuthenticationHandler externalAuthenticationHandler,
        AppSettings appSettings, ISettingsManager settingsManager)
    {
        _secureStorage = secureStorage;
        _externalAuthenticationHandler = externalAuthenticationHandler;
        _appSettings = appSettings;
        _settingsManager = settingsManager;
    }

    public ProviderHandler CreateProviderHandler(IdentityProvider provider, bool autoAuth = true)
    {
        throw new NotImplementedException("Sign-in: identity providers, login handlers, provider handlers, second factor");
    }
}

/// <summary>
/// Opens sign-in links in the user's browser through the UI and takes the answers back.
/// </summary>
public class ExternalAuthenticationHandler
{
    public StatusProvider StatusProvider { get; set; }
}
