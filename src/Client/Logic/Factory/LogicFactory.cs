/*
 * Builds the client's logic object graph and hands out its long-lived parts. Proxy, Mobile and Web
 * each pick a client type and version-update logic, and the public constructor turns a text
 * communication factory into a VpnDriver factory. The private constructor creates one shared Setup
 * and SessionCollection, a controller API used for profile creation, SetupLogic, StatusProvider
 * and a SessionLogicFactory, then links StatusProvider back to the session collection logic.
 * SessionLogicFactory.CreateAsync later builds a fresh set of token, certificate, controller and
 * login objects, plus a driver, for each profile session. CreateBusinessLogic combines the
 * long-lived parts into a BusinessLogic.
 */
using System;
using System.Threading.Tasks;
using Shared.Base;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic.Factory
{
    /// <summary>
    /// All wiring happens during construction, so the public fields are ready as soon as a
    /// constructor or factory method returns.
    /// </summary>
    public class LogicFactory
    {
        private readonly AppConfiguration _appConfig;
        private readonly SetupLogic _setupLogic;
        private readonly SessionCollectionLogic _sessionCollectionLogic;

        public readonly StatusProvider StatusProvider;
        public readonly OverrideSrcIpProvider OverrideSrcIpProvider;
        public readonly EmpowerLiveAppFactory EmpowerLiveAppFactory;

        /// <summary>
        /// Read through the app configuration on each access rather than stored.
        /// </summary>
        public Os OsInformation => _appConfig.SystemInformationProvider.OsInformation;

        /// <summary>
        /// Proxy clients use the Lite type, which also gives them ClientIdleLogic below, and keep
        /// the update logic the caller supplies.
        /// </summary>
        public static LogicFactory Proxy(AppConfiguration appConfig,
            Func<IVpnDriver> createVpnDriver,
            IVersionUpdateLogic versionUpdateLogic)
        {
            return new LogicFactory(appConfig, createVpnDriver, versionUpdateLogic, DeviceClaims.ClientType.Lite);
        }

        /// <summary>
        /// Mobile clients use the Full type with a NullVersionUpdateLogic in place of
        /// caller-supplied update logic.
        /// </summary>
        public static LogicFactory Mobile(AppConfiguration appConfig,
            Func<IVpnDriver> createVpnDriver)
        {
            return new LogicFactory(appConfig, createVpnDriver, new NullVersionUpdateLogic(),
                DeviceClaims.ClientType.Full);
        }

        /// <summary>
        /// Web clients get a VpnDriver over the given text communication; the lambda runs once per
        /// session, creating a new driver each time.
        /// </summary>
        public static LogicFactory Web(AppConfiguration appConfig, ITextCommunicationFactory textCommunicationFactory)
        {
            return new LogicFactory(appConfig, () => new Components.VpnDriver.VpnDriver(textCommunicationFactory, appConfig.PlatformTools), new NullVersionUpdateLogic(), DeviceClaims.ClientType.Web);
        }
        
        /// <summary>
        /// Same VpnDriver wiring as Web, but with caller-chosen update logic and client type.
        /// </summary>
        public LogicFactory(AppConfiguration appConfig,
            ITextCommunicationFactory textCommunicationFactory,
            IVersionUpdateLogic updateLogic,
            DeviceClaims.ClientType clientType) : this(appConfig, () => new Components.VpnDriver.VpnDriver(textCommunicationFactory, appConfig.PlatformTools), updateLogic, clientType)
        {
        }

        private LogicFactory(AppConfiguration appConfig,
            Func<IVpnDriver> createVpnDriver,
            IVersionUpdateLogic versionUpdateLogic,
            DeviceClaims.ClientType clientType)
        {
            _appConfig = appConfig;
            ISettingsManager settingsManager = _appConfig.SettingsManager;
            ISecureStorage secureStorage = _appConfig.SecureStorage;
            var systemInformationProvider = _appConfig.SystemInformationProvider;

            var sessionCollection = new SessionCollection();
            
            // One Setup and one SessionCollection are shared by SetupLogic, StatusProvider, the
            // session factory and the session collection logic.
            var setup = new Setup(settingsManager, secureStorage, sessionCollection);


            // Each call asks the app configuration for a handler; it is called once here and
            // passed on as a delegate so each session asks again.
            DeviceClaimsHandler CreateDeviceClaimsHandler() =>
                _appConfig.CreateDeviceClaimsHandler.Invoke(setup, _appConfig, clientType);

            OverrideSrcIpProvider = new OverrideSrcIpProvider();
                
            // This token provider and certificate provider serve only the profile-creation
            // controller API and SetupLogic; each session builds its own in SessionLogicFactory.
            TokenProvider tokenProvider = new TokenProvider();

            CertificateProvider certificateProviderForProfileCreation = new CertificateProvider(secureStorage, tokenProvider);
            ControllerApi controllerApiForProfileCreation = new ControllerApi(
                secureStorage: appConfig.SecureStorage,
                systemInformationProvider: appConfig.SystemInformationProvider,
                certificateProvider: certificateProviderForProfileCreation,
                tokenProvider: tokenProvider,
                setup: setup,
                deviceClaimsHandler: CreateDeviceClaimsHandler(),
                overrideSrcIpProvider: OverrideSrcIpProvider,
                connectionTimeout: settingsManager.TimeoutSettings.ConnectionTimeout);


            LogPackageHandler logPackageHandler = new LogPackageHandler(settingsManager, systemInformationProvider);

            // The delegate builds a new ControllerLoginApi on every call, each sharing the
            // profile-creation controller API, certificate provider and token provider, with
            // ProtectionProfileMode passed as the CA certificate requirement.
            _setupLogic = new SetupLogic(
                setup,
                settingsManager,
                () => new ControllerLoginApi(
                    controllerApi: controllerApiForProfileCreation,
                    certificateProvider: certificateProviderForProfileCreation,
                    secureStorage: secureStorage,
                    tokenProvider: tokenProvider,
                    requireCaCertificateInSystemStorage: appConfig.SettingsManager.ProtectionProfileMode
                ));

            // The AppSettings values are assigned from the settings manager once, when this
            // factory is built, and tagged with the client type.
            StatusProvider = new StatusProvider(
                _setupLogic,
                logPackageHandler,
                settingsManager,
                secureStorage,
                systemInformationProvider,
                versionUpdateLogic,
                new AppSettings(setup)
                {
                    AutoStart = settingsManager.AutoStart,
                    AutoSaml = settingsManager.AutoSaml,
                    PinCaching = settingsManager.PinCaching,
                    NoIntroMessage = settingsManager.NoIntroMessage,
                    ClientType = clientType
                }, sessionCollection);
            
            // The authentication handler gets the StatusProvider before it is passed to
            // SessionLogicFactory and from there into its ProviderHandlerFactory.
            appConfig.ExternalAuthenticationHandler.StatusProvider = StatusProvider;
            SessionLogicFactory sessionLogicFactory = new SessionLogicFactory(
                _appConfig,
                StatusProvider,
                setup,
                createVpnDriver,
                appConfig.ExternalAuthenticationHandler,
                versionUpdateLogic,
                CreateDeviceClaimsHandler,
                clientType,
                logPackageHandler,
                OverrideSrcIpProvider);
            IClientIdleLogic clientIdleLogic;
            // Only Win and Lite clients get ClientIdleLogic, and every other type gets
            // NullClientIdleLogic, e.g. Proxy (Lite) gets ClientIdleLogic while Mobile (Full) and
            // Web do not.
            switch (clientType)
            {
                case DeviceClaims.ClientType.Win:
                case DeviceClaims.ClientType.Lite:
                    clientIdleLogic = new ClientIdleLogic(appConfig.SystemInformationProvider);
                    break;
                default:
                    clientIdleLogic = new NullClientIdleLogic();
                    break;
            }

            _sessionCollectionLogic = new SessionCollectionLogic(sessionLogicFactory, sessionCollection, clientIdleLogic);
            // StatusProvider must exist before the session factory that takes it, so this
            // back-reference can only be set after the session collection logic is built.
            StatusProvider.SessionCollectionLogic = _sessionCollectionLogic;

            // The live-app factory's web flag is true only for the Web client type.
            EmpowerLiveAppFactory = new EmpowerLiveAppFactory(StatusProvider, clientType == DeviceClaims.ClientType.Web);
        }
        
        /// <summary>
        /// Each call builds a new BusinessLogic over the same shared parts, passing the logic
        /// timeout from settings and the waitForReady flag.
        /// </summary>
        public BusinessLogic CreateBusinessLogic(bool waitForReady = true)
        {
            return BusinessLogic.Create(_setupLogic, StatusProvider, _sessionCollectionLogic, _appConfig.SettingsManager.TimeoutSettings.LogicTimeout, waitForReady);
        }
    }
    
    /// <summary>
    /// Binds the StatusProvider and web flag once, so callers supply only a communication channel
    /// for each EmpowerLiveApp.
    /// </summary>
    public class EmpowerLiveAppFactory
    {
        private StatusProvider _statusProvider;
        private bool _isWeb;
        
        public EmpowerLiveAppFactory(StatusProvider statusProvider, bool isWeb)
        {
            _statusProvider = statusProvider;
            _isWeb = isWeb;
        }

        public EmpowerLiveApp Create(ITextMessageCommunication communication)
        {
            return new EmpowerLiveApp(communication, this._statusProvider, this._isWeb);
        }
    }

    public class LoginLogicFactory
    {
        private readonly LoginHandlerFactory _loginHandlerFactory;
        private readonly ControllerLoginApi _controllerLoginApi;
        private readonly IActionCenter _actionCenter;

        public LoginLogicFactory(LoginHandlerFactory loginHandlerFactory, ControllerLoginApi controllerLoginApi,
            IActionCenter actionCenter)
        {
            _loginHandlerFactory = loginHandlerFactory;
            _controllerLoginApi = controllerLoginApi;
            _actionCenter = actionCenter;
        }

        /// <summary>
        /// Each call builds a new LoginLogic over the same handler factory, login API and action
        /// center; keepActionData defaults to false.
        /// </summary>
        public LoginLogic Create(LoginData loginData, Func<bool> autoLoginEnabledProvider, bool keepActionData = false)
        {
            return new LoginLogic(_loginHandlerFactory, _controllerLoginApi, loginData, _actionCenter,
                autoLoginEnabledProvider, keepActionData);
        }
    }

    /// <summary>
    /// Holds the objects shared by all sessions and builds the per-session object graph in
    /// CreateAsync.
    /// </summary>
    public class SessionLogicFactory
    {
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly AppConfiguration _appConfig;
        private readonly StatusProvider _statusProvider;
        private readonly Setup _setup;
        private readonly Func<IVpnDriver> _createVpnDriver;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly Func<DeviceClaimsHandler> _deviceClaimsHandlerFactory;
        private readonly DeviceClaims.ClientType _clientType;
        private readonly LogPackageHandler _logPackageHandler;
        private readonly OverrideSrcIpProvider _overrideSrcIpProvider;

        public SessionLogicFactory(AppConfiguration appConfig,
            StatusProvider statusProvider,
            Setup setup,
            Func<IVpnDriver> createVpnDriver,
            ExternalAuthenticationHandler externalAuthenticationHandler,
            IVersionUpdateLogic versionUpdateLogic,
            Func<DeviceClaimsHandler> deviceClaimsHandlerFactory,
            DeviceClaims.ClientType clientType,
            LogPackageHandler logPackageHandler,
            OverrideSrcIpProvider overrideSrcIpProvider)
        {
            _appConfig = appConfig;
            _statusProvider = statusProvider;
            _setup = setup;
            _createVpnDriver = createVpnDriver;
            _versionUpdateLogic = versionUpdateLogic;
            _deviceClaimsHandlerFactory = deviceClaimsHandlerFactory;
            _clientType = clientType;
            _logPackageHandler = logPackageHandler;
            _overrideSrcIpProvider = overrideSrcIpProvider;

            // One ProviderHandlerFactory is created here and reused by every session's login
            // handler factory and connected logic factory.
            _providerHandlerFactory = new ProviderHandlerFactory(
                _appConfig.SecureStorage,
                externalAuthenticationHandler,
                _statusProvider.AppSettings,
                _appConfig.SettingsManager
            );
        }

        /// <summary>
        /// These read through the app configuration each time they are used.
        /// </summary>
        private TimeoutSettings TimeoutSettings => _appConfig.SettingsManager.TimeoutSettings;
        private ISettingsManager SettingsManager => _appConfig.SettingsManager;
        private ISecureStorage SecureStorage => _appConfig.SecureStorage;

        /// <summary>
        /// Every call builds its own token provider, session details handler, action center,
        /// certificate provider, device claims handler and controller APIs, so sessions share none
        /// of these.
        /// </summary>
        public async Task<SessionLogic> CreateAsync(Profile profile)
        {
            TokenProvider tokenProvider = new TokenProvider();
            SessionDetailsHandler sessionDetailsHandler = new SessionDetailsHandler();
            ActionCenter actionCenter = new ActionCenter(_appConfig.ShortcutHandler);

            // Within a session the same token provider is used by this certificate provider, the
            // controller API and the login API.
            CertificateProvider certificateProvider = new CertificateProvider(SecureStorage, tokenProvider);
            // One handler per session, passed to the controller API, the connected logic factory
            // and SessionLogic.
            DeviceClaimsHandler deviceClaimsHandlerForApi = _deviceClaimsHandlerFactory();

            ControllerApi controllerApi = new ControllerApi(
                secureStorage: _appConfig.SecureStorage,
                systemInformationProvider: _appConfig.SystemInformationProvider,
                certificateProvider: certificateProvider,
                tokenProvider: tokenProvider,
                setup: _setup,
                deviceClaimsHandler: deviceClaimsHandlerForApi,
                overrideSrcIpProvider: _overrideSrcIpProvider,
                connectionTimeout: TimeoutSettings.ConnectionTimeout);

            ControllerLoginApi controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider,
                SecureStorage, tokenProvider, SettingsManager.ProtectionProfileMode);

            LoginHandlerFactory loginHandlerFactory = new LoginHandlerFactory(_providerHandlerFactory,
                actionCenter,
                _statusProvider.AppSettings,
                SettingsManager,
                SecureStorage,
                controllerLoginApi,
                _appConfig.Fido2Handler);

            LoginLogicFactory loginLogicFactory =
                new LoginLogicFactory(loginHandlerFactory, controllerLoginApi, actionCenter);

            // The driver factory is invoked here, once per CreateAsync call, and its result goes
            // only to this session's connected logic factory.
            ConnectedLogicFactory connectedLogicFactory = new ConnectedLogicFactory(
                tokenProvider,
                certificateProvider,
                controllerApi,
                deviceClaimsHandlerForApi,
                actionCenter,
                _appConfig,
                _createVpnDriver(),
                _providerHandlerFactory,
                sessionDetailsHandler,
                _logPackageHandler,
                _overrideSrcIpProvider);

            return await SessionLogic.CreateAsync(
                actionCenter,
                profile,
                tokenProvider,
                deviceClaimsHandlerForApi,
                loginLogicFactory,
                connectedLogicFactory,
                _appConfig,
                _versionUpdateLogic,
                _statusProvider,
                sessionDetailsHandler,
                certificateProvider,
                _clientType,
                controllerApi,
                controllerLoginApi);
        }
    }
}
