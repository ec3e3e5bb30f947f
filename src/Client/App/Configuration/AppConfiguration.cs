/*
 * Collects the platform services the client app runs with. The settings manager and secure storage
 * must be supplied and cannot be replaced afterwards. Every other service is a public field that
 * starts as a null, dummy or default implementation, so a platform only replaces what it supports
 * after construction. Device claims handler creation goes through a replaceable factory delegate
 * rather than a fixed instance.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.FIDO2;

namespace Shared.Client.App.Configuration
{
    public class AppConfiguration
    {
        public readonly ISettingsManager SettingsManager;
        public readonly ISecureStorage SecureStorage;
        public ISystemInformationProvider SystemInformationProvider;
        public IOnDemandClaimProvider DemandClaimProvider;
        public IDeviceScriptHandler DeviceScriptHandler;
        public Fido2Handler Fido2Handler;
        public IPlatformTools PlatformTools;
        public IShortcutHandler ShortcutHandler;
        public ExternalAuthenticationHandler ExternalAuthenticationHandler;

        /// <summary>
        /// Factory invoked with a setup, this configuration and a client type to build the
        /// DeviceClaimsHandler. Assigning another method here swaps the handler type without
        /// touching callers.
        /// </summary>
        public CreateDeviceClaimsHandlerDelegate CreateDeviceClaimsHandler;
        
        public delegate DeviceClaimsHandler CreateDeviceClaimsHandlerDelegate(Setup setup, AppConfiguration appConfig, ClientType clientType);
        
        public AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage)
        {
            SettingsManager = settingsManager;
            SecureStorage = secureStorage;

            // Defaults
            SystemInformationProvider = new NullSystemInformationProvider();
            DemandClaimProvider = new DefaultOnDemandClaimProvider();
            DeviceScriptHandler = new NullDeviceScriptHandler();
            // The default FIDO2 handler is wired to a null communication object rather than left
            // unset.
            Fido2Handler = new Fido2Handler(new Fido2NullCommunication());
            PlatformTools = new NullPlatformTools();
            ShortcutHandler = new DummyShortcutHandler();
            ExternalAuthenticationHandler = new ExternalAuthenticationHandler();
            CreateDeviceClaimsHandler = CreateDefaultDeviceClaimsHandler;
        }

        /// <summary>
        /// Default factory: builds a plain DeviceClaimsHandler from the same three arguments.
        /// </summary>
        private static DeviceClaimsHandler CreateDefaultDeviceClaimsHandler(Setup setup, AppConfiguration appConfig, ClientType clientType)
             => new DeviceClaimsHandler(setup, appConfig, clientType);
    }
}
