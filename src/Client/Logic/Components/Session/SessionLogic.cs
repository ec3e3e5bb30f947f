/*
 * Runs one profile's session as a small state machine that moves from idle to logging in, then
 * logged in, then disconnecting and back to logging in. CreateAsync builds the instance and makes
 * the first transition. ProcessAsync is the periodic tick: it first applies any state queued by
 * Logout, then lets the current state object do its work. The internal Process… methods hold the
 * work of each phase. PrepareStateAsync creates the sub-logics a state needs and DiscardStateAsync
 * tears them down. Events from the token provider, controller APIs, device network, VPN driver and
 * update logic feed back into the status provider, mostly through SendCurrentState.
 */
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Utils;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Cryptography;
using Shared.Extensions;
using Shared.Utility.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using static Shared.Client.App.Toggle;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Sub-logic fields such as _controllerLogic, _sitesLogic and _vpnDriverLogic are null until
/// PrepareStateAsync builds them for LoggedInState, and DiscardStateAsync sets them back to null,
/// so any member that reads them outside those states must allow for null.
/// </summary>
public class SessionLogic : IStateLogic, ISessionLogic
{
    /// <summary>
    /// Backing field for ClientSettings; it is filled from the authorization data on each
    /// entitlement token update and read on disconnect to carry the KeepMeSignedIn policy forward.
    /// </summary>
    private ControllerDefinedClientSettings _clientSettings;
    private string _helpUrl;
    private readonly StatusProvider _statusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly DeviceClaimsHandler _deviceClaimsHandler;
    private readonly LoginLogicFactory _loginLogicFactory;
    private readonly ConnectedLogicFactory _connectedLogicFactory;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    private readonly ICertificateProvider _certificateProvider;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly IPlatformTools _platformTools;
    private readonly ClientType _clientType;
    private readonly ControllerLoginApi _controllerLoginApi;
    private readonly ControllerApi _controllerApi;
    private readonly LoginData _loginData;
    private VpnDriverLogic _vpnDriverLogic;
    private ControllerLogic _controllerLogic;
    private LoginLogic _loginLogic;
    private UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private SitesLogic _sitesLogic;
    private SiteStatusProvider _siteStatusProvider;
    private IDeviceNetworkLogic _deviceNetworkLogic;
    private ClientAppLogic _clientAppLogic;
    /// <summary>
    /// Guards _lastNetworkActivity, which is written from the VPN driver's idle-status event and
    /// read in EvaluateIdleTimeoutAsync; a DateTimeOffset is wider than one machine word, so
    /// unguarded reads could see half-written values.
    /// </summary>
    private readonly object _networkActivityLock = new();
    /// <summary>
    /// Starts at construction time so the network idle time has a baseline before the driver
    /// reports anything; PrepareStateAsync resets it again when entering LoggedInState.
    /// </summary>
    private DateTimeOffset _lastNetworkActivity = DateTimeOffset.UtcNow;
    /// <summary>
    /// Set by the public Logout; ProcessLoggingInAsync hands it to the login logic once and then
    /// clears it.
    /// </summary>
    private ErrorMessage _logoutErrorMessage;
    /// <summary>
    /// Set by the public Logout and read in ProcessDisconnectingAsync to decide whether
    /// certificates, credentials, tokens, cookies and pins are wiped.
    /// </summary>
    private bool _removeCredentialsOnLogout;
    /// <summary>
    /// Read only in HandleEntitlementTokenUpdatedAsync, where it stops an auto-update from being
    /// started while the session is being disposed.
    /// </summary>
    private bool _disposing;
    /// <summary>
    /// Current state; it begins as IdleState and is replaced only in UpdateInternalStateAsync,
    /// after the old state accepts the transition.
    /// </summary>
    private SessionLogicState _internalState;
    /// <summary>
    /// Pending state from Logout; it is applied at the start of the next ProcessAsync, so a logout
    /// raised from an event handler or in the middle of a tick does not swap states while the
    /// current state is running.
    /// </summary>
    private SessionLogicState _queuedState;
    /// <summary>
    /// The status lives on the state object, so a new state brings its own status and Resume writes
    /// it in place without a transition.
    /// </summary>
    public ConnectionStatus ConnectionStatus => _internalState.ConnectionStatus;
    public IActionCenter ActionCenter { get; }
    public SessionDetailsHandler SessionDetailsHandler { get; }

    /// <summary>
    /// False whenever no site status provider exists, that is, before LoggedInState is prepared and
    /// after DisconnectingState is discarded.
    /// </summary>
    public bool IsSuspended => _siteStatusProvider?.Suspended ?? false;
    public Profile Profile { get; }
    /// <summary>
    /// Stamped with the current UTC time when the controller proves unreachable or a collective
    /// failover is accepted.
    /// </summary>
    public DateTimeOffset UnavailableAt { get; set; }
    public Guid? RetryGuid { get; set; }

    public ControllerDefinedClientSettings ClientSettings
    {
        get => _clientSettings;
        // Every assignment pushes the full current state to the status provider, even if the value
        // has not changed.
        private set
        {
            Debug.Log.Debug("New client settings from controller.");
            _clientSettings = value;
            _statusProvider.SendCurrentState();
        }
    }

    public string HelpUrl
    {
        get => _helpUrl;
        private set
        {
            _helpUrl = value;
            _statusProvider.SendCurrentState();
        }
    }

    /// <summary>
    /// Built anew on each access from the lower-case SHA-256 thumbprint of the CA certificate and
    /// the controller URL's host; it tags profile-settings notifications with the collective they
    /// came from.
    /// </summary>
    private ConfiguringCollectiveIdentifier ConfiguringCollectiveIdentifier => new(_certificateProvider.CaCertificate.GetSha256ThumbprintLower(), _loginData.ControllerUrl.Url.Host);

    /// <summary>
    /// Working if either the VPN driver or the sites logic reports Working; otherwise Idle.
    /// </summary>
    public LogicStatus Status
    {
        get
        {
            if (_vpnDriverLogic.Status == LogicStatus.Working)
            {
                return LogicStatus.Working;
            }

            return _sitesLogic.Status == LogicStatus.Working
                ? LogicStatus.Working
                : LogicStatus.Idle;
        }
    }

    /// <summary>
    /// The constructor is private because the first transition, from the initial IdleState to
    /// LoggingInState, is asynchronous and cannot run inside a constructor. If the idle state
    /// rejects that transition, the returned instance stays idle.
    /// </summary>
    public static async Task<SessionLogic> CreateAsync(ActionCenter actionCenter,
        Profile profile, ITokenProvider tokenProvider, DeviceClaimsHandler deviceClaimsHandler,
        LoginLogicFactory loginLogicFactory, ConnectedLogicFactory connectedLogicFactory,
        AppConfiguration appConfig, IVersionUpdateLogic versionUpdateLogic,
        StatusProvider statusProvider, SessionDetailsHandler sessionDetailsHandler, ICertificateProvider certificateProvider,
        ClientType clientType, ControllerApi controllerApi, ControllerLoginApi controllerLoginApi)
    {
        var instance = new SessionLogic(actionCenter, profile, tokenProvider, deviceClaimsHandler, loginLogicFactory,
            connectedLogicFactory, appConfig, versionUpdateLogic, statusProvider, sessionDetailsHandler, certificateProvider,
            clientType, controllerApi, controllerLoginApi);
        await instance.UpdateInternalStateAsync(new LoggingInState(instance));
        return instance;
    }

    private SessionLogic(ActionCenter actionCenter, Profile profile, ITokenProvider tokenProvider, DeviceClaimsHandler deviceClaimsHandler,
        LoginLogicFactory loginLogicFactory, ConnectedLogicFactory connectedLogicFactory,
        AppConfiguration appConfig, IVersionUpdateLogic versionUpdateLogic,
        StatusProvider statusProvider, SessionDetailsHandler sessionDetailsHandler, ICertificateProvider certificateProvider,
        ClientType clientType, ControllerApi controllerApi, ControllerLoginApi controllerLoginApi)
    {
        ActionCenter = actionCenter;
        // Starting in IdleState gives the first UpdateInternalStateAsync call a state to
        // transition from.
        _internalState = new IdleState(this);

        Profile = profile;
        _tokenProvider = tokenProvider;
        _deviceClaimsHandler = deviceClaimsHandler;
        _loginLogicFactory = loginLogicFactory;
        _connectedLogicFactory = connectedLogicFactory;
        _versionUpdateLogic = versionUpdateLogic;
        _statusProvider = statusProvider;
        _certificateProvider = certificateProvider;
        _settingsManager = appConfig.SettingsManager;
        _secureStorage = appConfig.SecureStorage;
        _platformTools = appConfig.PlatformTools;
        SessionDetailsHandler = sessionDetailsHandler;
        _clientType = clientType;
        _controllerApi = controllerApi;
        _controllerLoginApi = controllerLoginApi;
        // A session-local bundle shared with the login logic and the sub-logic factories; besides
        // URL and identity provider it also carries queued consumables and the ForceKeepMeSignedIn
        // policy between logins.
        _loginData = new LoginData
        {
            ControllerUrl = profile.ControllerUrl,
            IdentityProvider = profile.IdentityProvider
        };

        ActionCenter.OnAppShortcutLaunchedAsync += HandleAppShortcutLaunchedAsync;
        ActionCenter.OnMessageOfTheDayConfirmed += _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;

        // The entitlement-token event gets two handlers here: the session details handler's and
        // this class's own HandleEntitlementTokenUpdatedAsync.
        tokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
        tokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
        tokenProvider.OnEntitlementTokensUpdated += SessionDetailsHandler.OnNewEntitlementTokensAsync;

        tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokenUpdatedAsync;

        SessionDetailsHandler.OnSessionDetailsUpdated += HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated += HandleSiteUnreachableUpdated;
        _controllerApi.OnForceProfileSettingsAsync += HandleForceProfileSettingsAsync;
        _controllerLoginApi.OnCollectiveFailoverTriggeredAsync += HandleOnCollectiveFailoverTriggeredAsync;
        _versionUpdateLogic.UpdateStateChangedAsync += HandleUpdateStateChangedAsync;
        _deviceClaimsHandler.DeviceClaimsNeedUpdate += HandleDeviceClaimsNeedUpdate;
    }

    /// <summary>
    /// _disposing is set before anything is torn down, so an entitlement update that arrives during
    /// disposal skips the auto-update. Each subscription made in the constructor is removed here.
    /// The controller login API passed into CreateAsync is also disposed here, so the caller must
    /// not use it after this session is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Debug.Log.Debug("Begin dispose");
        _disposing = true;

        ActionCenter.OnAppShortcutLaunchedAsync -= HandleAppShortcutLaunchedAsync;
        ActionCenter.OnMessageOfTheDayConfirmed -= _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;
        _tokenProvider.OnClaimsTokenUpdated -= SessionDetailsHandler.OnNewClaimsToken;
        _tokenProvider.OnClaimsTokenExpired -= SessionDetailsHandler.OnClaimsTokenExpired;
        _tokenProvider.OnEntitlementTokensUpdated -= SessionDetailsHandler.OnNewEntitlementTokensAsync;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokenUpdatedAsync;
        SessionDetailsHandler.OnSessionDetailsUpdated -=  HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated -= HandleSiteUnreachableUpdated;
        _versionUpdateLogic.UpdateStateChangedAsync -= HandleUpdateStateChangedAsync;
        _deviceClaimsHandler.DeviceClaimsNeedUpdate -= HandleDeviceClaimsNeedUpdate;
        _controllerApi.OnForceProfileSettingsAsync -= HandleForceProfileSettingsAsync;
        _controllerLoginApi.OnCollectiveFailoverTriggeredAsync -= HandleOnCollectiveFailoverTriggeredAsync;

        _logoutErrorMessage = null;
        if (_controllerLogic != null)
        {
            await _controllerLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_loginLogic != null)
        {
            await _loginLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_sitesLogic != null)
        {
            await _sitesLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_deviceNetworkLogic != null)
        {
            _deviceNetworkLogic.OnSuspendAsync -= HandleNetworkSuspendAsync;
            _deviceNetworkLogic.OnResume -= HandleNetworkResume;
            _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
            _deviceNetworkLogic.Dispose();
        }

        _clientAppLogic?.Dispose();
        _siteStatusProvider?.Dispose();
        _vpnDriverLogic?.Dispose();
        _controllerLoginApi.Dispose();

        Debug.Log.Debug("Dispose finished");
    }

    /// <summary>
    /// Does nothing when the session is disconnected or not logged in. Otherwise it marks sites
    /// suspended, informs the details handler, synchronises the sites logic against an empty site
    /// set flagged as changed, and then runs the VPN driver and client apps with the same
    /// timestamp.
    /// </summary>
    public async Task SuspendAsync(bool byPolicy = false)
    {
        if (ConnectionStatus.IsDisconnected() || _controllerLogic == null)
        {
            return;
        }

        if (_siteStatusProvider != null)
        {
            _siteStatusProvider.Suspended = true;
        }

        SessionDetailsHandler.Suspend(byPolicy);

        var currentTime = Time.GetTimeInSecondsSinceStart();
        await _sitesLogic.SynchronizeSitesAsync(new Sites.Types.Sites(), true, currentTime).ConfigureAwait(false);
        ProcessVpnDriver(currentTime);
        await _clientAppLogic.ProcessAsync();
    }

    public void ResetAllSitesDownTimeStamp()
    {
        _sitesLogic?.ResetAllSitesDownTimeStamp();
    }

    /// <summary>
    /// Does not check whether the session is connected. A session that is not logged in (no
    /// _controllerLogic) is left alone.
    /// </summary>
    public void Resume()
    {
        if (_controllerLogic == null)
        {
            return;
        }

        // Sets Connecting directly on the current state object rather than queuing a transition.
        _internalState.ConnectionStatus = ConnectionStatus.Connecting;
        _controllerLogic.ResetDeviceClaimUpdateTimer();
        SessionDetailsHandler.Resume();

        // A session can have a controller logic but no site status provider here; in that case
        // only the controller timer and session details are resumed.
        if (_siteStatusProvider == null)
        {
            return;
        }

        _siteStatusProvider.Suspended = false;
        // The site configuration is reapplied after the suspended flag is cleared, so the update
        // sees the provider as active.
        _siteStatusProvider.UpdateSiteConfig();
    }

    public void PortalBannerShown()
    {
        SessionDetailsHandler.OnPortalBannerShown();
    }

    /// <summary>
    /// Wraps the callback in a consumable; while no user-action logic exists it is held in
    /// _loginData until LoggedInState is prepared.
    /// </summary>
    public async Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration)
    {
        await AddConsumableAsync(new ProfileConfigurationUpdateConsumable(applyProfileConfiguration));
    }

    /// <summary>
    /// A no-op when not logged in, because the user-action logic exists only in LoggedInState.
    /// </summary>
    public async Task AbortPendingUserActionsAsync(Type type)
    {
        if (_userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.RemoveRequestsAsync(type).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Settings pushed by the controller are always passed on with forced: true, unlike the
    /// token-update path, which checks the Force flag.
    /// </summary>
    private async Task HandleForceProfileSettingsAsync(ProfileSettingsContract profileSettings)
    {
        await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(profileSettings, ConfiguringCollectiveIdentifier, forced: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true only when the session is a fallback and the setup logic allows a reconnect on
    /// token renewal. In that case it clears every unavailable mark in the profile group and
    /// re-runs profile selection, and the result goes back to the controller logic that raised the
    /// event.
    /// </summary>
    private bool HandleRefreshSelectedProfile()
    {
        if (!_statusProvider.IsSessionFallback())
        {
            return false;
        }
        if (!_statusProvider.SetupLogic.ShouldTryReconnectOnTokenRenewal())
        {
            return false;
        }
        _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        _statusProvider.SetupLogic.RefreshSelectedProfile();
        return true;
    }

    public enum ConnectedSitesStatus
    {
        None,
        Partially,
        All
    }

    public ConnectedSitesStatus GetConnectedSites()
    {
        return _sitesLogic.GetConnectedSites();
    }

    /// <summary>
    /// Adds each site's description and entitlement count from the entitlement token of the same
    /// name. A site with no token gets a null description and a count of 0. A null site list is
    /// passed to UpdateSites unchanged.
    /// </summary>
    private void UpdateAvailableSites()
    {
        var sites = _sitesLogic.GetSites();
        sites?.ForEach(site =>
        {
            var entitlementToken = _tokenProvider.GetEntitlementToken(site.Name);
            site.Description = entitlementToken?.SiteInfo.Description;
            site.EntitlementCount = entitlementToken?.SiteEntitlements.Entitlements.Count ?? 0;
        });
        SessionDetailsHandler.UpdateSites(sites);
    }

    /// <summary>
    /// A suspended session is checked even though it counts as disconnected. For example, with
    /// InactivityTimeoutMinutes = 15 the limit is 900 s: a user idle for 901 s is logged out.
    /// Otherwise, if network inactivity checking is enabled, the seconds since the last reported
    /// network activity are compared with the same 900 s.
    /// </summary>
    public async Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime)
    {
        if (ConnectionStatus.IsDisconnected() && !IsSuspended)
        {
            return;
        }

        var authenticationData = _tokenProvider.AuthenticationData;
        // Missing authentication data, or a timeout of zero or less, turns idle logout off
        // entirely.
        if (authenticationData is not { InactivityTimeoutMinutes: > 0 })
        {
            return;
        }

        var inactivityTimeoutInSeconds = _tokenProvider.AuthenticationData.InactivityTimeoutMinutes * 60;
        if (userSecondsIdle > inactivityTimeoutInSeconds)
        {
            Debug.Log.Info($"Signing out profile {Profile.Name} after user being inactive for {userSecondsIdle} seconds.");

            await IdleTimeoutLogoutAsync(currentTime);
        }
        else if (_tokenProvider.AuthenticationData.NetworkInactivityTimeoutEnabled)
        {
            // Copied out under the lock so the comparison and the logging below use one consistent
            // value.
            double networkSecondsIdle;
            lock (_networkActivityLock)
            {
                networkSecondsIdle = (DateTimeOffset.UtcNow - _lastNetworkActivity).TotalSeconds;
            }

            if (networkSecondsIdle > inactivityTimeoutInSeconds)
            {
                Debug.Log.Info($"Signing out profile {Profile.Name} after network traffic (to collective) being inactive " + $"for {networkSecondsIdle:F0} seconds.");

                await IdleTimeoutLogoutAsync(currentTime);
            }
        }
    }

    /// <summary>
    /// This parameterless overload only cleans up tokens and unpauses the platform; it does not
    /// change state. It serves as the controller's OnLogout handler and as a step of
    /// ProcessDisconnectingAsync, unlike the public Logout(bool, ErrorMessage), which queues a
    /// disconnect.
    /// </summary>
    private void Logout()
    {
        Debug.Log.Info("Logging out from gateways and cleaning up.");
        _tokenProvider.CleanUp();
        _platformTools.Pause = false;

        Debug.Log.Info("Logout done.");
    }

    /// <summary>
    /// Removes the client certificate for this controller URL, the stored credentials for the
    /// settings manager's profile, and the OIDC refresh token keyed by the identity provider's
    /// name.
    /// </summary>
    private void ClearLoginSettings()
    {
        Debug.Log.Info("Removing VPN certificate.");
        _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);
        Debug.Log.Info("Removing credentials.");
        _secureStorage.RemoveCredentials(_settingsManager.Profile);
        Debug.Log.Info("Removing OIDC refresh token.");
        _secureStorage.RemoveOidcRefreshToken(_loginData.IdentityProvider.Name);
    }

    /// <summary>
    /// Marks entitlement tokens fully Expired, while an IP change below only marks them Expiring.
    /// </summary>
    private void HandleDeviceClaimsNeedUpdate()
    {
        _controllerLogic?.ResetDeviceClaimUpdateTimer();
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
    }

    private async Task HandleNetworkSuspendAsync()
    {
        await SuspendAsync(true).ConfigureAwait(false);
    }

    private void HandleNetworkResume()
    {
        Resume();
    }

    /// <summary>
    /// After an address change, the controller retry and device-claim timers restart, and
    /// entitlement tokens are marked Expiring so they are renewed.
    /// </summary>
    private void HandleIpAddressChange()
    {
        _controllerLogic.ResetRetryTimer();
        _controllerLogic.ResetDeviceClaimUpdateTimer();
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
    }

    /// <summary>
    /// IsDownloading and HasError are derived from the single update state, so at most one of them
    /// is true after each event.
    /// </summary>
    private Task HandleUpdateStateChangedAsync(UpdateClientResult updateResult)
    {
        var updateClientData = _statusProvider.AppSettings.UpdateClientData;

        updateClientData.UpdateLink = updateResult.UpdateLink;
        updateClientData.IsUpgradableGnomeSoftware = updateResult.IsUpgradableGnomeSoftware;
        updateClientData.IsDownloading = updateResult.State == UpdateClientState.Downloading;
        updateClientData.HasError = updateResult.State == UpdateClientState.Error;

        _statusProvider.SendCurrentState();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The user-action logic exists only between LoggedInState preparation and its discard;
    /// consumables queued in _loginData before that are consumed in PrepareStateAsync.
    /// </summary>
    private async Task AddConsumableAsync(IConsumable updateConsumable)
    {
        if (_userActionLifeCycleLogic == null)
        {
            // Only in logging in state delay the consumption
            _loginData.Consumables.Add(updateConsumable);
        }
        else
        {
            await _userActionLifeCycleLogic.ConsumeAsync(updateConsumable);
        }
    }

    /// <summary>
    /// Only a failed shortcut launch yields a consumable; successful launches are ignored.
    /// </summary>
    private async Task HandleAppShortcutLaunchedAsync(string uri, string source, bool succeeded)
    {
        if (!succeeded)
        {
            await AddConsumableAsync(new UnsupportedShortcutConsumable(source)).ConfigureAwait(false);
        }
    }

    private void HandleSessionDetailsUpdated()
    {
        _statusProvider.SendCurrentState();
    }

    private void HandleSiteUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        _sitesLogic?.NotifySitesUnreachableUpdated(fallbackSites, unreachableSites);
    }

    /// <summary>
    /// Turns a relative idle count into an absolute time: if the driver reports 30 at time T, the
    /// last activity is recorded as T minus 30 seconds.
    /// </summary>
    private void HandleNetworkIdleStatus(uint secondsIdle)
    {
        lock (_networkActivityLock)
        {
            _lastNetworkActivity = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(secondsIdle);
        }
    }

    /// <summary>
    /// Credentials are removed unless the identity provider supports remember-me and has it on;
    /// providers without IRememberMe count as off.
    /// </summary>
    private async Task IdleTimeoutLogoutAsync(Time currentTime)
    {
        var rememberMe = (Profile.IdentityProvider as IRememberMe)?.RememberMe ?? false;

        Logout(!rememberMe, new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));

        // While suspended, ProcessAsync is run at once so the DisconnectingState just queued by
        // Logout is applied right away.
        if (IsSuspended)
        {
            await ProcessAsync(currentTime);
        }
    }

    /// <summary>
    /// Resets the device-network timeout, then forwards profile settings for every client type
    /// except Web, Connector and Sso. They are forwarded as forced when the settings carry Force or
    /// the client is Headless. For the excluded types, admin-controlled settings are only logged.
    /// Client settings and the help URL are then read from the token provider, and each setter
    /// sends state. Finally, an auto-update is started when an update URL is present.
    /// </summary>
    private async Task HandleEntitlementTokenUpdatedAsync(AuthorizationData authorizationData)
    {
        _deviceNetworkLogic?.ResetTimeout();

        if (_clientType is not (ClientType.Web or ClientType.Connector or ClientType.Sso))
        {
            if (authorizationData.ProfileSettings is { Force: true } || _clientType == ClientType.Headless)
                await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(authorizationData.ProfileSettings, ConfiguringCollectiveIdentifier, forced: true);
            else
                await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(authorizationData.ProfileSettings, ConfiguringCollectiveIdentifier);
        }
        else if (authorizationData.ProfileSettings is { ControlledByAdmin: true })
        {
            Debug.Log.Info("Client type doesn't support profile configuration. Disregarding.");
        }

        // Read from the token provider's current authorization data, not from the event argument.
        ClientSettings = _tokenProvider.AuthorizationData.ClientSettings;
        HelpUrl = _tokenProvider.AuthorizationData.HelpUrl;

        _settingsManager.UiControllerSettings = UiControllerSettingsContract.FromControllerSettings(ClientSettings);
        // Policy settings are applied to local storage and startup options only when client
        // settings exist and this process is not running as a service.
        if (_clientSettings != null && !_settingsManager.IsService)
        {
            if (_clientSettings.KeepMeSignedIn is Disabled)
            {
                Debug.Log.Info("Keep me signed in is disabled by Policy. Deleting persisted credentials if there are any.");
                _secureStorage.RemoveCredentials(_settingsManager.Profile);
            }

            // Unspecified leaves the local SAML auto-sign-in choice as it is; any other value sets
            // it to whether the policy is Enabled.
            if (_clientSettings.SamlAutoSignIn is not Unspecified)
            {
                _statusProvider.SetAutoSaml(_clientSettings.SamlAutoSignIn == Enabled);
            }

            if (_clientSettings.AutoStart is not Unspecified)
            {
                _statusProvider.SetAutoStart(_clientSettings.AutoStart == Enabled);
            }
        }

        Debug.Log.Trace("Client auto-update URL '" + authorizationData.ClientUpdateUrl + "'");
        if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
        {
            return;
        }

        // Checked after the settings work above, so a disposing session still records settings but
        // does not start an update.
        if (_disposing)
        {
            Debug.Log.Debug("Skipping auto-update because disposing");
            return;
        }

        Debug.Log.Debug("Found client update URL '" + authorizationData.ClientUpdateUrl + "'");

        // A false result from the update logic is logged only; login and session work continue.
        if (!await _versionUpdateLogic.TriggerVersionUpdateAsync(authorizationData.ClientUpdateUrl, authorizationData.ForceClientUpdate).ConfigureAwait(false))
        {
            Debug.Log.Warn("Failed to trigger client version update.");
        }
    }

    public void HandleConnectionStatusChanged()
    {
        _statusProvider.SendCurrentState();
    }

    /// <summary>
    /// Subscribed from three sources: the controller login API, the sites logic's
    /// all-sites-unavailable event, and the controller logic. It declines when this profile is not
    /// in a group, when the earliest unavailable mark in the group is under one minute old, or when
    /// DNS is unresponsive. For example, an earliest mark 30 s ago gives 0.5 minutes, which is
    /// under 1, so it returns false.
    /// </summary>
    private async Task<bool> HandleOnCollectiveFailoverTriggeredAsync()
    {
        if (!_statusProvider.IsProfileGroup)
        {
            return false;
        }

        Debug.Log.Info("Collective failover triggered.");

        var earliest = _statusProvider.GetFirstUnavailableAtInGroup();
        var span = DateTimeOffset.Now - earliest;
        var minTimeBeforeTryingAgain = 1;
        if (span.TotalMinutes < minTimeBeforeTryingAgain)
        {
            Debug.Log.Warn("All profiles are unavailable. Waiting until next retry.");
            return false;
        }

        if (!await _controllerLoginApi.IsDnsResponsive().ConfigureAwait(false))
        {
            Debug.Log.Info("Looks like a local network problem, skipping failover.");
            return false;
        }

        // Accepting failover marks this profile unavailable, turns on auto-login, and re-runs
        // profile selection so another profile in the group can be chosen.
        UnavailableAt = DateTimeOffset.UtcNow;
        _statusProvider.ShouldAutoLogin = true;
        _statusProvider.MarkCollectiveFailoverPending();
        _statusProvider.SetupLogic.RefreshSelectedProfile();
        return true;
    }

    /// <summary>
    /// Returns true when reachable, false when unreachable or cancelled, and null when DNS is
    /// unresponsive, which suggests a local network problem rather than a controller problem. The
    /// probe initialises the controller if needed and otherwise fetches the identity provider by
    /// name; any exception counts as failure.
    /// </summary>
    public async Task<bool?> IsControllerReachable(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Run(() =>
            {
                if (!_controllerLoginApi.IsControllerInitialized())
                {
                    _controllerLoginApi.InitializeController(_loginData.ControllerUrl, null,
                        _loginData.IdentityProvider.Name, null, out _, out _, out _);
                }
                else
                {
                    _controllerApi.FetchIdentityProviderByName(_loginData.IdentityProvider.Name);
                }
            }, cancellationToken);
        }
        catch (Exception)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            if (!await _controllerLoginApi.IsDnsResponsive())
            {
                Debug.Log.Info("Looks like a local network problem, will not try other profiles yet.");
                return null;
            }

            // Only a failure with working DNS stamps this profile unavailable and cleans up the
            // controller API.
            UnavailableAt = DateTimeOffset.UtcNow;
            _controllerApi.CleanUp();
            return false;
        }
        
        // Even when the probe succeeded, a cancellation that arrived afterwards is reported as
        // false.
        return !cancellationToken.IsCancellationRequested;
    }

    /// <summary>
    /// A queued state is applied before the current state runs, so a logout requested during the
    /// previous tick takes effect now. An InvalidOperationException disposes the controller and
    /// login logic but leaves their fields and the state unchanged; any other exception reaches the
    /// caller.
    /// </summary>
    public async Task ProcessAsync(Time currentTime)
    {
        await UpdateToQueuedStateAsync();

        try
        {
            await _internalState.ProcessAsync(currentTime);
        }
        catch (InvalidOperationException e)
        {
            Debug.Log.Warn("InvalidOperationException in Session Process: " + e.Message);
            if (_controllerLogic != null)
            {
                await _controllerLogic.DisposeAsync().ConfigureAwait(false);
            }

            if (_loginLogic != null)
            {
                await _loginLogic.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// False when there is no pending login action or it carries no error message; otherwise it
    /// compares the error code with 402.
    /// </summary>
    public bool IsLicenseExpiredErrorMessage()
    {
        var action = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();
        var code = action?.ErrorMessage?.Code;
        return code == 402;
    }

    public void ClearLoginErrorMessage()
    {
        var action = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();
        action?.RemoveErrorMessage();
    }

    /// <summary>
    /// Does nothing when the platform says not to run. The device network is processed even while
    /// suspended, and everything else is skipped then. The order is user actions, controller, VPN
    /// driver, site sync, client apps, and then the per-site UI details.
    /// </summary>
    internal async Task ProcessSubLogicAsync(Time currentTime)
    {
        if (!_platformTools.ShouldIBeRunning)
        {
            return;
        }

        await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        if (IsSuspended)
        {
            return;
        }

        await _userActionLifeCycleLogic.ProcessAsync();
        await _controllerLogic.ProcessAsync(currentTime);
        ProcessVpnDriver(currentTime);
        // The change flag and the site set go to the sites logic together, so it can tell a
        // changed set from a repeat.
        var somethingChanged = _siteStatusProvider.GetSitesOnChange(out var sites);
        await _sitesLogic.SynchronizeSitesAsync(sites, somethingChanged, currentTime).ConfigureAwait(false);

        await _clientAppLogic.ProcessAsync();
        UpdateAvailableSites();
    }

    /// <summary>
    /// An incompatible driver is only logged. A malfunction queues a logout that keeps credentials
    /// and carries the driver's message; it takes effect at the next ProcessAsync.
    /// </summary>
    private void ProcessVpnDriver(Time currentTime)
    {
        try
        {
            _vpnDriverLogic.Process(currentTime);
        }
        catch (ApiVersionIncompatibleException e)
        {
            Debug.Log.Error("Incompatible TUN driver detected. Details: " + e.Message);
        }
        catch (VpnDriverMalfunctionException e)
        {
            Debug.Log.Error("Error in TUN driver. Error: " + e.Message);
            Logout(false, new ErrorMessage(e.Message));
        }
    }

    /// <summary>
    /// Writes the entitlement contracts as indented JSON to entitlements.json in the given
    /// directory, replacing any existing file, then asks the VPN driver, if any, to log its own
    /// details.
    /// </summary>
    public void LogExtraInfo(string systemTempDir)
    {
        var entitlementContractsJson = Serializer.ToJson(SessionDetailsHandler.GetEntitlementsContracts(), Serializer.IndentedJson);
        var entitlementsDumpPath = Path.Combine(systemTempDir, "entitlements.json");
        File.WriteAllText(entitlementsDumpPath, entitlementContractsJson);

        _vpnDriverLogic?.LogExtraInfo();
    }

    /// <summary>
    /// The logout error is handed over on the first login attempt and then cleared whatever the
    /// outcome, so it is shown once. On success the session moves to LoggedInState with the
    /// configured connecting timeout and runs a full sub-logic pass in the same tick.
    /// </summary>
    internal async Task ProcessLoggingInAsync(Time currentTime)
    {
        var loginSucceeded = await _loginLogic.ProcessAsync(_logoutErrorMessage, _removeCredentialsOnLogout, currentTime);
        _logoutErrorMessage = null;

        if (!loginSucceeded)
        {
            return;
        }

        Debug.Log.Debug("Login finished.");

        await UpdateInternalStateAsync(new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout));

        if (_deviceNetworkLogic != null)
        {
            await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }

        ProcessVpnDriver(currentTime);

        await ProcessSubLogicAsync(currentTime);
    }

    /// <summary>
    /// For LoggingInState only a login logic is created. For LoggedInState the site status provider
    /// comes first because the device network, VPN driver and controller logic are built from it.
    /// The user-action logic is created before the sites and client-app logic that take it.
    /// Consumables queued during login are drained into it and then cleared.
    /// </summary>
    public async Task PrepareStateAsync(IInternalState internalState)
    {
        Debug.Log.Debug($"Prepare state '{internalState.PrintClassName()}'");
        if (internalState is LoggingInState)
        {
            // Auto-login is passed as a callback, so the login logic always reads the status
            // provider's current value, not the value at creation.
            _loginLogic = _loginLogicFactory.Create(_loginData, () => _statusProvider.ShouldAutoLogin, _clientType == ClientType.Sso);
        }
        else if (internalState is LoggedInState)
        {
            _siteStatusProvider = _connectedLogicFactory.CreateSiteStatusProvider(_loginData);

            _deviceNetworkLogic = _connectedLogicFactory.CreateDeviceNetworkLogic(_siteStatusProvider);
            _deviceNetworkLogic.Initialize();
            _deviceNetworkLogic.OnSuspendAsync += HandleNetworkSuspendAsync;
            _deviceNetworkLogic.OnResume += HandleNetworkResume;
            _deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;

            _vpnDriverLogic = _connectedLogicFactory.CreateVpnDriverLogic(_siteStatusProvider);
            _vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;
            // Resets the baseline so network idle time left over from an earlier session does not
            // count toward the new one.
            lock (_networkActivityLock)
            {
                _lastNetworkActivity = DateTimeOffset.UtcNow;
            }

            _userActionLifeCycleLogic = _connectedLogicFactory.CreateUserActionLifeCycleLogic(_loginData);
            await _userActionLifeCycleLogic.ConsumeAsync(_loginData.Consumables);
            _loginData.Consumables.Clear();

            _sitesLogic = _connectedLogicFactory.CreateSitesLogic(_tokenProvider, _userActionLifeCycleLogic, _siteStatusProvider);
            _sitesLogic.OnAllSitesUnavailableAsync += HandleOnCollectiveFailoverTriggeredAsync;

            _clientAppLogic = _connectedLogicFactory.CreateClientAppLogic(
                _tokenProvider, _sitesLogic, _userActionLifeCycleLogic);

            // Client apps start from the entitlements already present in the current authorization
            // data rather than waiting for the next token update.
            _clientAppLogic.ParseEntitlementToken(_tokenProvider.AuthorizationData.SiteEntitlements);

            _controllerLogic = _connectedLogicFactory.CreateControllerLogic(_loginData, _userActionLifeCycleLogic,
                _siteStatusProvider);
            _controllerLogic.OnLogout += Logout;
            _controllerLogic.OnCollectiveFailoverTriggeredAsync += HandleOnCollectiveFailoverTriggeredAsync;
            _controllerLogic.OnRefreshSelectedProfile += HandleRefreshSelectedProfile;
            _siteStatusProvider.UpdateSiteConfig();
        }
    }

    /// <summary>
    /// When a logout asked for it, it removes the certificate, credentials, refresh token and
    /// cookies, clears remember-me, and drops the certificate pin for a certificate identity
    /// provider. It then cleans up tokens, resets the action center and session details, reloads
    /// profile configuration from disk, and returns to LoggingInState with auto-login off and the
    /// group's unavailable marks cleared.
    /// </summary>
    internal async Task ProcessDisconnectingAsync()
    {
        Debug.Log.Info("Disconnecting.");

        if (_removeCredentialsOnLogout)
        {
            ClearLoginSettings();
            _platformTools.ClearCookies();
            _statusProvider.AppSettings.Setup.ClearRememberMe();
            (Profile.IdentityProvider as IdentityProviders.CertificateProvider)?.SecureCertificate.RemoveCertificatePin();
        }

        Logout();

        // The KeepMeSignedIn policy of the ending session is carried into the next login; it is
        // null when no client settings were received.
        _loginData.ForceKeepMeSignedIn = ClientSettings?.KeepMeSignedIn;

        await ActionCenter.CleanUpAsync().ConfigureAwait(false);
        SessionDetailsHandler.CleanUp();
        await _statusProvider.SetupLogic.ApplyProfileConfigurationsFromDiskAsync().ConfigureAwait(false);
        // Auto-login is switched off after the transition, and the new login logic reads it
        // through its callback, so the change still applies to its next run.
        await UpdateInternalStateAsync(new LoggingInState(this));
        _statusProvider.ShouldAutoLogin = false;
        _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        _statusProvider.SetupLogic.RefreshSelectedProfile();
        Debug.Log.Debug($"Disconnect complete, internal state '{_internalState}'");
    }

    /// <summary>
    /// Discarding LoggingInState only drops the login logic reference. Discarding LoggedInState
    /// detaches and disposes the controller and user-action logic and the VPN idle handler, while
    /// the VPN driver, device network, site status provider, sites and client-app logic stay until
    /// DisconnectingState is discarded.
    /// </summary>
    public async Task DiscardStateAsync(IInternalState internalState)
    {
        Debug.Log.Debug($"Discard state '{internalState.PrintClassName()}'");

        switch (internalState)
        {
            case LoggingInState:
                _loginLogic = null;
                break;

            case LoggedInState:
                _controllerLogic.OnLogout -= Logout;
                _controllerLogic.OnCollectiveFailoverTriggeredAsync -= HandleOnCollectiveFailoverTriggeredAsync;
                _controllerLogic.OnRefreshSelectedProfile -= HandleRefreshSelectedProfile;
                if (_controllerLogic != null)
                {
                    await _controllerLogic.DisposeAsync().ConfigureAwait(false);
                }

                _controllerLogic = null;

                await _userActionLifeCycleLogic.DisposeAsync().ConfigureAwait(false);
                _userActionLifeCycleLogic = null;

                _vpnDriverLogic.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
                break;

            case DisconnectingState:
                _deviceNetworkLogic.OnSuspendAsync -= HandleNetworkSuspendAsync;
                _deviceNetworkLogic.OnResume -= HandleNetworkResume;
                _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
                _deviceNetworkLogic.Dispose();
                _deviceNetworkLogic = null;

                _vpnDriverLogic.Dispose();
                _vpnDriverLogic = null;

                _siteStatusProvider.Dispose();
                _siteStatusProvider = null;

                _sitesLogic.OnAllSitesUnavailableAsync -= HandleOnCollectiveFailoverTriggeredAsync;

                if (_sitesLogic != null)
                {
                    await _sitesLogic.DisposeAsync().ConfigureAwait(false);
                }

                _sitesLogic = null;

                _clientAppLogic.Dispose();
                _clientAppLogic = null;
                break;
        }
    }

    /// <summary>
    /// The queue is cleared even when the transition is refused, so a refused logout is not retried
    /// on later ticks.
    /// </summary>
    private async Task UpdateToQueuedStateAsync()
    {
        if (_queuedState == null)
        {
            return;
        }

        Debug.Log.Debug($"Queued state '{_queuedState}' ({Profile.ToLogString()})");
        await UpdateInternalStateAsync(_queuedState);
        _queuedState = null;
    }

    /// <summary>
    /// Only records intent: the flag, the message and a queued DisconnectingState. A second call
    /// before the next ProcessAsync overwrites all three.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage errorMessage = null)
    {
        Debug.Log.Debug($"Logout request with '{removeCredentials}'");
        _removeCredentialsOnLogout = removeCredentials;
        _logoutErrorMessage = errorMessage;
        _queuedState = new DisconnectingState(this);
    }

    /// <summary>
    /// The current state decides whether the change is allowed. On refusal the new state object is
    /// dropped and the current state stays as it is, with nothing logged.
    /// </summary>
    private async Task UpdateInternalStateAsync(SessionLogicState newState)
    {
        if (!await _internalState.DoTransitionAsync(newState))
        {
            return;
        }

        Debug.Log.Info($"NewLogicState '{newState}', prev '{_internalState}' ({Profile.ToLogString()})");
        _internalState = newState;
    }
}
