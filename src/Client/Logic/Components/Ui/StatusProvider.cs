/*
 * Acts as the UI-facing front for the current session. It reads state from the session
 * collection's current session logic, falling back to default objects or Idle when there is none,
 * and forwards UI commands to setup, settings, storage and session-collection logic. Whenever the
 * current session changes, it moves its handlers from the outgoing session's action center and
 * details handler to the new one, so its own events keep relaying pending actions, links,
 * web-status updates and state refreshes. Most changes end in SendCurrentState.
 * SessionCollectionLogic must be assigned before any member that uses it is called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Service.Exceptions;
using Shared.Utility.Json;
using ControllerDefinedClientSettings = Shared.Client.App.ControllerDefinedClientSettings;
using Session = Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.Ui
{
    public class StatusProvider : IActionCenterConsumer
    {
        /// <summary>
        /// These fallback objects are returned when no session is current, so AppShortcutStore,
        /// ClientSettings and SessionDetailsHandler never yield null.
        /// </summary>
        private readonly ClientApps.Types.AppShortcutStore _defaultShortcutStore = new ();
        private readonly ControllerDefinedClientSettings _clientSettingsDefault = new ();
        private readonly Session.SessionDetailsHandler _sessionDetailsHandlerDefault = new ();
        private readonly LogPackageHandler _logPackageHandler;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        public readonly AppSettings AppSettings;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        /// <summary>
        /// Set when a profile reload signal arrives while a connection is not idle; the next Logout
        /// performs the deferred reload and clears the flag.
        /// </summary>
        private bool _profilesNeedReload;
        private readonly SessionCollection _sessionCollection;
        public SetupLogic SetupLogic { get; }
        private SessionCollectionLogic _sessionCollectionLogic;

        /// <summary>
        /// Each assignment subscribes to the assigned instance's events. Profile selections write
        /// the chosen id into the settings manager's Profile.
        /// </summary>
        public SessionCollectionLogic SessionCollectionLogic
        {
            private get => _sessionCollectionLogic;
            set {
                _sessionCollectionLogic = value;
                _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
                _sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
                _sessionCollectionLogic.OnProfileSelected += profileId => _settingsManager.Profile = profileId;
            }
        }

        /// <summary>
        /// These delegate straight to the session collection logic and need it assigned first.
        /// </summary>
        public bool IsSessionFallback() => _sessionCollectionLogic.IsFallbackSession();
        public DateTimeOffset GetFirstUnavailableAtInGroup() => _sessionCollectionLogic.GetFirstUnavailableAtInGroup();

        /// <summary>
        /// This can be null; the properties below use null-conditional access to fall back to
        /// defaults, false, Idle or null.
        /// </summary>
        private Session.ISessionLogic CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;
        public IActionCenter ActionCenter => CurrentSessionLogic?.ActionCenter;
        public ClientApps.Types.AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;

        public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;

        public string HelpUrl => CurrentSessionLogic?.HelpUrl;

        /// <summary>
        /// Within this class it is set only by Ready, from the UI's parameters, and to true by a
        /// forced profile configuration.
        /// </summary>
        public bool ShouldAutoLogin { get; set; }

        public bool IsProfileGroup => CurrentSessionLogic.Profile.Grouping != null;

        public Session.SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault;
        /// <summary>
        /// With no current session the status reads as Idle, which makes ReloadWebProfiles reload
        /// at once.
        /// </summary>
        public ConnectionStatus ConnectionStatus => CurrentSessionLogic?.ConnectionStatus ?? ConnectionStatus.Idle;
        public bool Suspended => CurrentSessionLogic?.IsSuspended ?? false;
        public string CurrentCollective => CurrentSessionLogic?.Profile.CaFingerprint;

        public bool HasPendingVersionUpdate => _versionUpdateLogic.HasPendingVersionUpdate();
        public event SuspendOrResumeDelegate OnSuspendOrResume;
        public event CleanUpStateDelegate OnCleanUpState;
        public event SendCurrentStateDelegate OnSendCurrentState;
        public event SendStoredSettingsDelegate OnSendStoredSettings;
        public event ShutdownDelegate OnShutdown;
        public event ReadyDelegate OnReady;
        public event Func<Task> OnPendingConsumerActionsUpdatedAsync;
        public event SamlLinkDelegate OnSendSamlLink;
        public event WeblinkActivatedDelegate OnSendWeblink;
        public event LogoutDelegate OnLogout;
        public event System.Action OnWebStatusUpdated;

        /// <summary>
        /// Passes straight through to the settings manager; nothing is cached here.
        /// </summary>
        public IReadOnlyList<string> ProfilesControlledByAdminCollectives
        {
            get => _settingsManager.ProfilesControlledByAdminCollectives;
            set => _settingsManager.ProfilesControlledByAdminCollectives = value;
        }

        /// <summary>
        /// Wires the handlers at construction. Setup updates push state, log saving asks for
        /// shortcut data, storage reloads trigger web profile reloads, and session changes and
        /// profile-switch starts are tracked.
        /// </summary>
        public StatusProvider(SetupLogic setupLogic, LogPackageHandler logPackageHandler, ISettingsManager settingsManager, ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider, IVersionUpdateLogic versionUpdateLogic, AppSettings appSettings, SessionCollection sessionCollection)
        {
            SetupLogic = setupLogic;
            _versionUpdateLogic = versionUpdateLogic;
            SetupLogic.OnSetupUpdated += SendCurrentState;
            _logPackageHandler = logPackageHandler;
            _logPackageHandler.OnSaveLogs += HandleSaveLogs;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _secureStorage.OnReload += ReloadWebProfiles;
            _systemInformationProvider = systemInformationProvider;
            AppSettings = appSettings;
            _sessionCollection = sessionCollection;
            _sessionCollection.OnSessionChanging += HandleSessionChanging;
            _sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
        }

        /// <summary>
        /// Returns a new empty list when no session is current, so callers can iterate without a
        /// null check.
        /// </summary>
        public List<IAction> GetPendingConsumerActions() => this.ActionCenter != null ? ActionCenter.GetPendingConsumerActions() : new List<IAction>();
        public IUserAction GetUserActionFromId(string id) => ActionCenter?.GetUserActionFromId(id);

        public void HandleIsClientUpdatingState(bool isUpdating)
        {
            AppSettings.UpdateClientData.IsClientUpdating = isUpdating;
            SendCurrentState();
        }

        /// <summary>
        /// Marks a switch as in progress with local time and pushes state.
        /// HandleOnFinishProfileSwitch only completes a switch left in this Switching state.
        /// </summary>
        private void HandleOnStartProfileSwitch()
        {
            AppSettings.LastProfileSwitch =
                new SwitchingProfileInformation
                {
                    SwitchingStatus = ProfileSwitching.Switching,
                    Timestamp = DateTime.Now
                };
            SendCurrentState();
        }

        /// <summary>
        /// A finish signal with no switch in progress leaves LastProfileSwitch untouched. No state
        /// is pushed here.
        /// </summary>
        private void HandleOnFinishProfileSwitch()
        {
            if (AppSettings.LastProfileSwitch?.SwitchingStatus == ProfileSwitching.Switching)
            {
                AppSettings.LastProfileSwitch =
                    new SwitchingProfileInformation
                    {
                        SwitchingStatus = ProfileSwitching.Done, Timestamp = DateTime.Now
                    };
            }
        }

        /// <summary>
        /// ActionCenter and SessionDetailsHandler here read whichever session the collection
        /// currently holds. Handlers are removed from that session before being added to
        /// sessionLogic, so passing the same session again does not subscribe twice.
        /// </summary>
        private void HandleSessionChanging(Session.ISessionLogic sessionLogic)
        {
            if (this.ActionCenter != null)
            {
                this.ActionCenter.OnPendingConsumerActionsUpdatedAsync -= NotifyOnPendingConsumerActionsUpdatedAsync;
                this.ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
                this.ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
                this.ActionCenter.OnSendCurrentState -= SendCurrentState;
            }

            // With no current session this reads the default handler. Removing a handler that was
            // never added has no effect.
            if (SessionDetailsHandler != null)
            {
                SessionDetailsHandler.OnWebStatusUpdated -= NotifyOnWebStatusUpdated;
            }

            // A null session leaves every relay detached and raises no web-status update.
            if (sessionLogic == null)
            {
                Log.Info("No session currently in use");
                return;
            }

            sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += NotifyOnWebStatusUpdated;
            // Raised right away so listeners refresh for the new session without waiting for its
            // first event.
            OnWebStatusUpdated?.Invoke();
            
            Log.Debug("Session has been updated");

            sessionLogic.ActionCenter.OnPendingConsumerActionsUpdatedAsync += NotifyOnPendingConsumerActionsUpdatedAsync;
            sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
            sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
            sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
        }

        /// <summary>
        /// Central refresh point: most handlers and setters in this class end by calling it.
        /// </summary>
        public void SendCurrentState()
        {
            OnSendCurrentState?.Invoke();
        }

        public void CleanState()
        {
            Log.Debug("Clean state");
            OnCleanUpState?.Invoke();
        }

        /// <summary>
        /// A profile reload deferred while connected runs after logout. The flag is cleared first,
        /// so the reload runs only once per deferral.
        /// </summary>
        public void Logout(bool clearCredentials)
        {
            Log.Debug("Logging out");
            
            _sessionCollectionLogic.Logout(clearCredentials);
            if (_profilesNeedReload)
            {
                _profilesNeedReload = false;
                SetupLogic.ReloadProfilesForWebAsync();
            }
        }

        /// <summary>
        /// Listeners are notified only after the session collection has finished suspending.
        /// </summary>
        public async Task SuspendAsync()
        {
            Log.Debug("Suspending");
            await this.SessionCollectionLogic.SuspendAsync();
            this.NotifyOnSuspendOrResume();
        }

        public void Resume()
        {
            Log.Debug("Resuming");
            this.SessionCollectionLogic.Resume();
            this.NotifyOnSuspendOrResume();
        }

        public void Shutdown()
        {
            Log.Debug("Shutting down");
            OnShutdown?.Invoke();
        }

        public void SwitchProfile(string id)
        {
            Log.Debug("Switch profile " + id);
            SetupLogic.SetProfileAsync(id);
        }

        public void AbortProfileSelection()
        {
            _sessionCollectionLogic.AbortProfileSelection();
        }

        public bool ProfileSelectionOngoing => _sessionCollectionLogic.ProfileSelectionOngoing;

        public void MarkCollectiveFailoverPending()
        {
            _sessionCollectionLogic.MarkFailoverPending();
        }

        public bool CollectiveFailoverJustCompleted => _sessionCollectionLogic.FailoverJustCompleted;

        public void ClearCollectiveFailoverJustCompleted()
        {
            _sessionCollectionLogic.ClearFailoverJustCompleted();
        }

        /// <summary>
        /// Reloads at once when the connection is idle. Otherwise it defers the reload to the next
        /// Logout through _profilesNeedReload.
        /// </summary>
        public void ReloadWebProfiles()
        {
            Log.Info("Signal received for reloading web profiles.");

            if (ConnectionStatus == ConnectionStatus.Idle)
            {
                SetupLogic.ReloadProfilesForWebAsync();
                return;
            }

            _profilesNeedReload = true;
        }

        public void ClearProfiles()
        {
            foreach (var profile in _sessionCollection.Profiles)
            {
                SetupLogic.RemoveProfileAsync(profile);
            }
        }

        public void WipeData()
        {
            Log.Debug("Wiping data");
            _secureStorage.Wipe();
            _settingsManager.Wipe();
        }

        /// <summary>
        /// Handshake from the UI. A non-empty stored-settings blob is loaded into secure storage
        /// first, then the auto-SAML and no-intro flags are read back from the settings manager
        /// into AppSettings. OnReady fires and state is pushed before ShouldAutoLogin is set, so
        /// handlers of those events still see the previous auto-login value.
        /// </summary>
        public void Ready(ReadyParams readyParams)
        {
            // Skips building the message when debug logging is off.
            if (Log.IsDebugEnabled)
            {
                Log.Debug("NotifyOnReady with autoLogin '" + readyParams.AutoLogin + "', stored settings received: " + !string.IsNullOrEmpty(readyParams.StoredSettingsBlob));
            }
            Log.Trace("Received ready");

            if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
            {
                Log.Info("Received storage blob from the UI.");
                _secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);
                AppSettings.AutoSaml = _settingsManager.AutoSaml;
                AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;

                //we don't want to show portal banner so we hide it here.
                if (AppSettings.NoIntroMessage)
                {
                    // With no current session, this marks the details of the fallback default
                    // handler.
                    SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
                }
            }

            OnReady?.Invoke();
            SendCurrentState();
            ShouldAutoLogin = readyParams.AutoLogin;
        }

        /// <summary>
        /// Called by the user interface to update the setting of auto start.
        /// </summary>
        public void SetAutoStart(bool autoStart)
        {
            AppSettings.AutoStart = autoStart;
            UpdateSettings(AppSettings);
        }

        /// <summary>
        /// Called by the user interface to update the setting of auto saml.
        /// </summary>
        public void SetAutoSaml(bool autoSaml)
        {
            AppSettings.AutoSaml = autoSaml;
            UpdateSettings(AppSettings);
        }

        /// <summary>
        /// Called by the user interface to update the setting of caching pins in memory.
        /// </summary>
        public void SetPinCaching(bool pinCaching)
        {
            AppSettings.PinCaching = pinCaching;
            UpdateSettings(AppSettings);
        }

        /// <summary>
        /// Called by the user interface to update the locale.
        /// </summary>
        public void SetLocale(string locale)
        {
            // Changes the language only; nothing is persisted and no state is pushed.
            Log.Info("Setting locale to " + locale + ".");
            Resources.I18NHelper.SetLanguageFromLocale(locale);
        }

        /// <summary>
        /// Called by the user interface to update the setting of no intro message.
        /// </summary>
        public void SetNoIntroMessage(bool noIntroMessage)
        {
            AppSettings.NoIntroMessage = noIntroMessage;
            UpdateSettings(AppSettings);
        }

        public void SetSystemInformation(string locale, string os, string version, string deviceId, object browser, string host)
        {
            Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");
            _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
            AppSettings.BrowserHost = host;
        }

        public Task<string> SaveLogsAsync()
        {
            return _logPackageHandler.SaveLogsAsync();
        }

        public void PortalIntroductionShown()
        {
            this.SessionCollectionLogic.PortalBannerShown();
        }

        /// <summary>
        /// Relays a secure-storage blob to listeners. Ready is where such a blob comes back from
        /// the UI.
        /// </summary>
        public void SendStoredSettings(string secureStorageBlob)
        {
            OnSendStoredSettings?.Invoke(secureStorageBlob);
        }

        /// <summary>
        /// When the settings manager reports it runs as a service, nothing is persisted and no
        /// state is pushed. Otherwise the four UI flags are copied into the settings manager.
        /// Turning PIN caching off also drops the cached PIN of the selected profile's certificate
        /// provider; a non-certificate provider or no selected profile skips that step.
        /// </summary>
        private void UpdateSettings(AppSettings settings)
        {
            Log.Trace("[NotifyOnSettingsUpdated]");

            if (_settingsManager.IsService)
            {
                return;
            }

            _settingsManager.AutoStart = settings.AutoStart;
            _settingsManager.AutoSaml = settings.AutoSaml;
            _settingsManager.PinCaching = settings.PinCaching;
            _settingsManager.NoIntroMessage = settings.NoIntroMessage;

            if (!settings.PinCaching)
            {
                (_sessionCollection.SelectedProfile?.IdentityProvider as CertificateProvider)?.SecureCertificate.RemoveCertificatePin();
            }

            SendCurrentState();
        }

        private void NotifyOnSuspendOrResume()
        {
            Log.Trace("[NotifyOnSuspendOrResume]");
            OnSuspendOrResume?.Invoke();
            SendCurrentState();
        }

        /// <summary>
        /// Pushes state twice: first with IsClientUpdating true so the UI can show progress, then
        /// with the result. On success the flag stays true and the error fields are cleared. On
        /// failure the error text is recorded, which is null when the result has no error, and the
        /// flag is reset. The result tuple is returned unchanged.
        /// </summary>
        public async Task<(bool, ErrorMessage)> StartUpdatingAsync()
        {
            AppSettings.UpdateClientData.IsClientUpdating = true;
            SendCurrentState();
            var result = await _versionUpdateLogic.StartUpdatingAsync();
            if (result.success)
            {
                AppSettings.UpdateClientData.HasError = false;
                AppSettings.UpdateClientData.ErrorMessage = null;
            }
            else
            {
                AppSettings.UpdateClientData.HasError = true;
                AppSettings.UpdateClientData.ErrorMessage = result.error?.Message;
                // this property should be false in case of errors only.
                AppSettings.UpdateClientData.IsClientUpdating = false;
            }

            SendCurrentState();
            return result;
        }

        /// <summary>
        /// Null settings or a null collective identifier are ignored without pushing state. A
        /// forced configuration turns auto-login on before setup logic handles it. When
        /// HandleProfileConfiguration returns true, a user action is added whose callback applies
        /// the configurations from disk. Otherwise the pending configuration action is removed.
        /// State is pushed in both cases.
        /// </summary>
        public async Task NotifyOnProfileConfigurationsUpdatedAsync(ProfileSettingsContract profileSettings, Profiles.ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool forced = false)
        {
            Log.Trace("[NotifyOnProfileConfigurationReceived]");

            if (profileSettings == null)
            {
                Log.Debug("Empty profile configuration received. Disregarding.");
                return;
            }

            if (configuringCollectiveIdentifier == null)
            {
                Log.Warn("Not possible to configure profiles without collective identifier.");
                return;
            }

            if (forced)
            {
                ShouldAutoLogin = true;
            }
            
            if(SetupLogic.HandleProfileConfiguration(profileSettings, configuringCollectiveIdentifier, forced))
            {
                await this.SessionCollectionLogic.AddProfileConfigurationUserActionAsync(() => SetupLogic.ApplyProfileConfigurationsFromDiskAsync());
            }
            else
            {
                await this.SessionCollectionLogic.RemoveProfileConfigurationUserActionAsync().ConfigureAwait(false);
            }
            
            SendCurrentState();
        }

        /// <summary>
        /// Awaits the async event's subscribers through AsyncEvent, then pushes state.
        /// </summary>
        private async Task NotifyOnPendingConsumerActionsUpdatedAsync()
        {
            Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
            await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);
            SendCurrentState();
        }

        /// <summary>
        /// With no instance id, only the first subscriber receives the link, called late-bound
        /// through DynamicInvoke. With an id, every subscriber receives it. For example, with two
        /// listeners and a null instance, only the one that subscribed first is called.
        /// </summary>
        private void NotifyOnSendSamlLink(string url, Guid? instance)
        {
            Log.Trace("[NotifyOnSendSamlLink]");
            if (instance == null)
            {
                OnSendSamlLink?.GetInvocationList().FirstOrDefault()?.DynamicInvoke(url, instance);
            }
            else
            {
                OnSendSamlLink?.Invoke(url, instance);
            }
        }

        private void NotifyOnSendWeblink(string url)
        {
            Log.Trace("[NotifyOnSendWeblink]");
            OnSendWeblink?.Invoke(url);
        }

        /// <summary>
        /// Forwards the session's web-status updates to whoever listens at that moment, so a UI
        /// that subscribes after the session became current gets them too.
        /// </summary>
        private void NotifyOnWebStatusUpdated() => OnWebStatusUpdated?.Invoke();

        /// <summary>
        /// Passes the temp directory to the current session's LogExtraInfo, if there is a session.
        /// It then returns the shortcut store for the log package, which is the default store when
        /// no session is current.
        /// </summary>
        private ClientApps.Types.AppShortcutStore HandleSaveLogs(string systemTempDir)
        {
            CurrentSessionLogic?.LogExtraInfo(systemTempDir);
            return AppShortcutStore;
        }
    }
}
