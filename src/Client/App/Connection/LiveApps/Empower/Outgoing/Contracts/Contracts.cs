/*
 * Defines the JSON shapes pushed to a UI: the full state model with its setup, settings and update
 * parts, the pending actions as loose field maps, profile entries, stored-settings and link
 * payloads, and a copy of the controller's client settings. The outgoing logic fills
 * SetModelContract on each state event and the sender serializes it, so every property name here
 * is part of the wire format the UI reads. Enums that carry JsonStringEnumConverter travel as
 * member names; the other properties carry no converter attribute of their own.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// The whole state the UI shows, sent as "setModel". Its fields are filled by the outgoing
    /// contract logic.
    /// </summary>
    public class SetModelContract
    {
        /// <summary>
        /// Written as the enum member's name rather than its number, so renaming a member changes
        /// what the UI receives.
        /// </summary>
        [JsonPropertyName("view")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ModelViewType View { get; set; }

        [JsonPropertyName("connectionStatus")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ConnectionStatus ConnectionStatus { get; set; }

        [JsonPropertyName("suspended")]
        public bool Suspended { get; set; }

        [JsonPropertyName("setup")]
        public SetupModelContract Setup { get; set; }

        [JsonPropertyName("settings")]
        public SettingsModelContract Settings { get; set; }

        [JsonPropertyName("update")]
        public UpdateModelContract Update { get; set; }

        /// <summary>
        /// Filled from the status provider, while the flag of the same name in Update comes from
        /// the update client data, so the two can differ.
        /// </summary>
        [JsonPropertyName("hasPendingVersionUpdate")]
        public bool HasPendingVersionUpdate { get; set; }

        /// <summary>
        /// Null when the controller sent no settings, since FromControllerSettings passes null
        /// through.
        /// </summary>
        [JsonPropertyName("clientSettings")]
        public UiControllerSettingsContract ClientSettings { get; set; }

        [JsonPropertyName("helpUrl")]
        public string HelpUrl { get; set; }

        /// <summary>
        /// The pending actions, each as the fields of its kind (never a password or pin).
        /// </summary>
        [JsonPropertyName("actions")]
        public List<Dictionary<string, object>> Actions { get; set; }

        /// <summary>
        /// Typed as object, so System.Text.Json writes whatever runtime type is stored here: the
        /// app shortcuts, or null.
        /// </summary>
        [JsonPropertyName("apps")]
        public object Apps { get; set; }

        /// <summary>
        /// Also serialized by runtime type. Holds the session details, or null when there is no
        /// details handler.
        /// </summary>
        [JsonPropertyName("session")]
        public object Session { get; set; }
    }

    /// <summary>
    /// Setup state of the client: the profile list and selection, profile switching, and collective
    /// failover.
    /// </summary>
    public class SetupModelContract
    {
        [JsonPropertyName("loading")]
        public bool Loading { get; set; }

        [JsonPropertyName("userApproval")]
        public bool UserApproval { get; set; }

        [JsonPropertyName("created")]
        public bool Created { get; set; }

        [JsonPropertyName("errorMessage")]
        public string ErrorMessage { get; set; }

        [JsonPropertyName("areScriptsDisabled")]
        public bool AreScriptsDisabled { get; set; }

        /// <summary>
        /// A copy of the setup's profile list, made while the model is built, or null when the
        /// setup has none.
        /// </summary>
        [JsonPropertyName("profiles")]
        public List<ProfileMetaDataContract> Profiles { get; set; }

        [JsonPropertyName("selectedProfile")]
        public ProfileOutgoingContract SelectedProfile { get; set; }

        [JsonPropertyName("profileSelectionOngoing")]
        public bool ProfileSelectionOngoing { get; set; }

        [JsonPropertyName("lastProfileSwitch")]
        public SwitchingProfileInformation LastProfileSwitch { get; set; }

        [JsonPropertyName("profilesControlledByAdminCollectives")]
        public IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }

        [JsonPropertyName("isSessionFallback")]
        public bool IsSessionFallback { get; set; }

        [JsonPropertyName("currentCollective")]
        public string CurrentCollective { get; set; }

        /// <summary>
        /// True only in the model built right after a failover, because BuildModel clears the flag
        /// once it has read it.
        /// </summary>
        [JsonPropertyName("collectiveFailoverCompleted")]
        public bool CollectiveFailoverCompleted { get; set; }
    }

    /// <summary>
    /// Copied field by field from the update client data of the app settings.
    /// </summary>
    public class UpdateModelContract
    {
        [JsonPropertyName("hasPendingVersionUpdate")]
        public bool HasPendingVersionUpdate { get; set; }

        [JsonPropertyName("isClientUpdating")]
        public bool IsClientUpdating { get; set; }

        [JsonPropertyName("isDownloading")]
        public bool IsDownloading { get; set; }

        [JsonPropertyName("hasError")]
        public bool HasError { get; set; }

        [JsonPropertyName("errorMessage")]
        public string ErrorMessage { get; set; }

        [JsonPropertyName("isUpgradableGnomeSoftware")]
        public bool IsUpgradableGnomeSoftware { get; set; }

        [JsonPropertyName("updateLink")]
        public string UpdateLink { get; set; }
    }

    public class SettingsModelContract
    {
        [JsonPropertyName("autoStart")]
        public bool AutoStart { get; set; }

        [JsonPropertyName("autoSaml")]
        public bool AutoSaml { get; set; }

        [JsonPropertyName("pinCaching")]
        public bool PinCaching { get; set; }

        [JsonPropertyName("noIntroMessage")]
        public bool NoIntroMessage { get; set; }

        [JsonPropertyName("clientType")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ClientType ClientType { get; set; }

        [JsonPropertyName("isMultiUser")]
        public bool IsMultiUser { get; set; }

        /// <summary>
        /// Derived rather than stored: true exactly when ClientType is Web.
        /// </summary>
        [JsonPropertyName("isWeb")]
        public bool IsWeb { get; set; }

        [JsonPropertyName("browserHost")]
        public string BrowserHost { get; set; }

        /// <summary>
        /// Taken from the current I18N locale at build time, not from the stored settings.
        /// </summary>
        [JsonPropertyName("locale")]
        public string Locale { get; set; }
    }

    /// <summary>
    /// The secure storage blob a web UI keeps for the client, sent as "storedSettings".
    /// </summary>
    public class StoredSettingsContract
    {
        /// <summary>
        /// Passed through unchanged, as the string the status provider raised.
        /// </summary>
        [JsonPropertyName("storedSettingsBlob")]
        public string Blob { get; set; }
    }

    /// <summary>
    /// A link for the UI to open, sent as "webLink" or "samlLink".
    /// </summary>
    public class WeblinkContract
    {
        /// <summary>
        /// Same shape for both link kinds; only the sender method that is called tells them apart.
        /// </summary>
        [JsonPropertyName("url")]
        public string Url { get; set; }
    }

    /// <summary>
    /// Members take the implicit values 0, 1 and 2 in this order. State below has no string
    /// converter attribute, so unless the serializer options add one, it goes out as that number.
    /// Reordering the members would then change the wire value.
    /// </summary>
    public enum SessionState
    {
        Active,
        Suspended,
        Idle
    }

    /// <summary>
    /// One entry of the profile list; a grouped profile lists the profiles of its group.
    /// </summary>
    public class ProfileMetaDataContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("state")]
        public SessionState State { get; set; }

        [JsonPropertyName("server")]
        public string Server { get; set; }

        [JsonPropertyName("idp")]
        public string Idp { get; set; }

        [JsonPropertyName("configuredByAdmin")]
        public bool ConfiguredByAdmin { get; set; }

        /// <summary>
        /// Lists the profiles of a group with their weights. Weight is unsigned, so it cannot go
        /// negative.
        /// </summary>
        [JsonPropertyName("profilesInGroup")]
        public List<ProfileGroupInformation> ProfilesInGroup { get; set; }
    }

    public class ProfileGroupInformation
    {
        [JsonPropertyName("profileId")]
        public string ProfileId { get; set; }

        [JsonPropertyName("profileName")]
        public string ProfileName { get; set; }

        [JsonPropertyName("weight")]
        public uint Weight { get; set; }
    }

    /// <summary>
    /// A profile as the UI sees it, e.g. the result of adding one from a link.
    /// </summary>
    public class ProfileOutgoingContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("server")]
        public string Server { get; set; }

        /// <summary>
        /// Named identityProvider here but idp in the profile list entry, so the UI reads the two
        /// under different keys.
        /// </summary>
        [JsonPropertyName("identityProvider")]
        public string IdentityProvider { get; set; }
    }

    /// <summary>
    /// The client settings the controller sets, as the UI and the settings manager keep them.
    /// </summary>
    public class UiControllerSettingsContract
    {
        /// <summary>
        /// Each setting keeps the controller's own type (ShowOrHide, Toggle or
        /// AttentionLevelSetting) rather than a plain bool.
        /// </summary>
        [JsonPropertyName("listEntitlements")]
        public ShowOrHide ListEntitlements { get; set; }

        [JsonPropertyName("attentionLevel")]
        public AttentionLevelSetting AttentionLevel { get; set; }

        [JsonPropertyName("autoStart")]
        public Toggle AutoStart { get; set; }

        [JsonPropertyName("showAddAndRemoveProfiles")]
        public ShowOrHide ShowAddAndRemoveProfiles { get; set; }

        [JsonPropertyName("samlAutoSignIn")]
        public Toggle SamlAutoSignIn { get; set; }

        [JsonPropertyName("keepMeSignedIn")]
        public Toggle KeepMeSignedIn { get; set; }

        [JsonPropertyName("quit")]
        public ShowOrHide Quit { get; set; }

        [JsonPropertyName("signOut")]
        public ShowOrHide SignOut { get; set; }

        [JsonPropertyName("suspendAndResume")]
        public ShowOrHide SuspendAndResume { get; set; }

        [JsonPropertyName("newUserOnboarding")]
        public ShowOrHide NewUserOnboarding { get; set; }

        /// <summary>
        /// Copies every setting; null settings give null.
        /// </summary>
        public static UiControllerSettingsContract FromControllerSettings(ControllerDefinedClientSettings settings)
        {
            // A missing controller configuration yields null rather than an object of defaults.
            if (settings == null)
            {
                return null;
            }

            // Maps the ten settings one to one. A setting added to ControllerDefinedClientSettings
            // reaches the UI only once it gets a property above and a line here.
            return new UiControllerSettingsContract
            {
                ListEntitlements = settings.ListEntitlements,
                AttentionLevel = settings.AttentionLevel,
                AutoStart = settings.AutoStart,
                ShowAddAndRemoveProfiles = settings.ShowAddAndRemoveProfiles,
                SamlAutoSignIn = settings.SamlAutoSignIn,
                KeepMeSignedIn = settings.KeepMeSignedIn,
                Quit = settings.Quit,
                SignOut = settings.SignOut,
                SuspendAndResume = settings.SuspendAndResume,
                NewUserOnboarding = settings.NewUserOnboarding
            };
        }
    }
}
