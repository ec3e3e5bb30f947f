using System;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Factory
{
    /// <summary>
    /// One per session: builds the parts a signed-in session runs, all sharing the session's one
    /// VPN driver.
    /// </summary>
    public class ConnectedLogicFactory
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly CertificateProvider _certificateProvider;
        private readonly ControllerApi _controllerApi;
        private readonly DeviceClaimsHandler _deviceClaimsHandler;
        private readonly ActionCenter _actionCenter;
        private readonly AppConfiguration _appConfig;
        private readonly IVpnDriver _vpnDriver;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly SessionDetailsHandler _sessionDetailsHandler;
        private readonly LogPackageHandler _logPackageHandler;
        private readonly OverrideSrcIpProvider _overrideSrcIpProvider;

        public ConnectedLogicFactory(ITokenProvider tokenProvider,
            CertificateProvider certificateProvider,
            ControllerApi controllerApi,
            DeviceClaimsHandler deviceClaimsHandler,
            ActionCenter actionCenter,
            AppConfiguration appConfig,
            IVpnDriver vpnDriver,
            ProviderHandlerFactory providerHandlerFactory,
            SessionDetailsHandler sessionDetailsHandler,
            LogPackageHandler logPackageHandler,
            OverrideSrcIpProvider overrideSrcIpProvider)
        {
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _controllerApi = controllerApi;
            _deviceClaimsHandler = deviceClaimsHandler;
            _actionCenter = actionCenter;
            _appConfig = appConfig;
            _vpnDriver = vpnDriver;
            _providerHandlerFactory = providerHandlerFactory;
            _sessionDetailsHandler = sessionDetailsHandler;
            _logPackageHandler = logPackageHandler;
            _overrideSrcIpProvider = overrideSrcIpProvider;
        }

        public SiteStatusProvider CreateSiteStatusProvider(LoginData loginData)
        {
            return new SiteStatusProvider(_tokenProvider, _certificateProvider);
        }

        public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider)
        {
            // Uses the factory's own token provider, not one passed in.
            return new DeviceNetworkLogic(siteStatusProvider, _tokenProvider, _appConfig.SystemInformationProvider);
        }

        public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider)
        {
            // The same driver instance that SitesLogic subscribes to; both see its events.
            return new VpnDriverLogic(_vpnDriver, siteStatusProvider);
        }

        /// <summary>
        /// The login's identity provider becomes the session provider, which prompts with
        /// Guid.Empty resolve to.
        /// </summary>
        public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData)
        {
            // ControllerApi serves here as the IRemedyActionHandler.
            return new UserActionLifeCycleLogic(loginData.IdentityProvider, _actionCenter, _controllerApi,
                _providerHandlerFactory, _appConfig.Fido2Handler, _appConfig.SettingsManager, _deviceClaimsHandler);
        }

        /// <summary>
        /// SitesLogic gets the tokenProvider argument, not the factory's own, so the validities it
        /// sets land on the caller's provider.
        /// </summary>
        public SitesLogic CreateSitesLogic(ITokenProvider tokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic,
            SiteStatusProvider siteStatusProvider)
        {
            return new SitesLogic(_vpnDriver, tokenProvider, userActionLifeCycleLogic, _deviceClaimsHandler, _logPackageHandler,
                _controllerApi);
        }

        public ClientAppLogic CreateClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic,
            UserActionLifeCycleLogic userActionLifeCycleLogic)
        {
            return new ClientAppLogic(sitesLogic, _actionCenter);
        }

        public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic,
            SiteStatusProvider siteStatusProvider)
        {
            // The setting is in milliseconds, the controller logic counts seconds.
            return new ControllerLogic(loginData.ControllerUrl, loginData.IdentityProvider, _controllerApi, userActionLifeCycleLogic,
                _tokenProvider, _certificateProvider, siteStatusProvider,
                _appConfig.SettingsManager.TimeoutSettings.DeviceClaimsUpdateInterval / 1000);
        }
    }
}
