/*
 * Setup sits between the profiles kept in secure storage and the in-memory session collection.
 * Profiles are read from storage and converted with ToProfilesSafe or ToProfileSafe, then handed
 * to the session collection. They are written back by ExtractedId after edits such as identity
 * provider changes, remember-me clearing or CA fingerprint migration. Selection and removal are
 * queued on the session collection rather than applied here, and SetupIsLoading stays true while
 * selections or additions are queued. User approval gates both the loading state and Created, and
 * it is persisted through the settings manager.
 */
using System.Linq;
using System.Text.Json;
using Shared.Client.App.Configurator;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.App.ServerCertificate.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Foundation;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

public class Setup(ISettingsManager settingsManager, ISecureStorage secureStorage, SessionCollection sessionCollection)
{
    private readonly ISettingsManager _settingsManager = settingsManager;
    private readonly ISecureStorage _secureStorage = secureStorage;
    private readonly SessionCollection _sessionCollection = sessionCollection;

    /// <summary>
    /// Public mutable field that starts true; SetupIsLoading only reports it once the user has
    /// approved.
    /// </summary>
    public bool Loading = true;
    /// <summary>
    /// Example: with UserApproval false this is false whatever else holds; with approval, Loading
    /// false and one queued selection, it is true.
    /// </summary>
    public bool SetupIsLoading => UserApproval && (Loading || HasPendingSessionCreation);
    /// <summary>
    /// Read from settings once at construction; AcceptUserApproval later sets both this property
    /// and the stored setting.
    /// </summary>
    public bool UserApproval { get; private set; } = settingsManager.HasUserApproval;
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Requires approval and at least one profile in the session collection, not merely in storage.
    /// </summary>
    public bool Created => UserApproval && Profiles.Any();
    public IEnumerable<ProfileMetaDataContract> ProfileContracts => _sessionCollection.PrioritizedProfileContracts;
    public List<Profile> Profiles => _sessionCollection.Profiles;
    public Profile SelectedProfile => _sessionCollection.SelectedProfile;
    public bool AreScriptsDisabled => _settingsManager.AreScriptsDisabled;
    public bool HasPendingVersionUpdate => _settingsManager.HasPendingVersionUpdate;
    private bool HasPendingSessionCreation => _sessionCollection.HasQueuedSessionAdditions() || _sessionCollection.HasQueuedSessionSelections();

    public void AcceptUserApproval()
    {
        UserApproval = true;
        // Persisting the flag lets a later Setup instance start with UserApproval already true.
        _settingsManager.HasUserApproval = true;
    }

    public void UpdateIdentityProvider(IdentityProvider identityProvider)
    {
        // Without a selected profile, nothing is updated in the collection and nothing is stored.
        if (SelectedProfile is null)
        {
            return;
        }

        _sessionCollection.UpdateIdentityProvider(identityProvider);
        // Runs after the collection update and stores SelectedProfile as it reads at this point,
        // keyed by its ExtractedId.
        _secureStorage.StoreProfile(SelectedProfile.ExtractedId, SelectedProfile.ToJsonString());
    }

    public void Preload()
    {
        // Loads every stored profile and lets the session collection synchronize its sessions
        // against that list.
        _sessionCollection.SynchronizeSessions(FetchAllProfiles());
    }

    private Profile? FetchProfile(string id)
    {
        // A null result from loading or conversion is logged at info level and returned as null.
        var profile = _secureStorage.LoadProfile(id).ToProfileSafe();
        if (profile is null)
        {
            Log.Info($"Failed to find profile with ID '{id}'.");
            return null;
        }

        return profile;
    }

    public void SetProfile(string id)
    {
        try
        {
            var profile = FetchProfile(id);
            if (profile is null)
            {
                return;
            }

            SetProfile(profile);
            // Only the first successful selection becomes the startup profile; later selections
            // leave it unchanged.
            if (_sessionCollection.StartupProfile is null)
            {
                _sessionCollection.StartupProfile = profile;
            }
        }
        catch (Exception e) when (e is ArgumentNullException or ErrorMessageException or FormatException or NotSupportedException or UrlException)
        {
            // Only the listed exception types are logged and swallowed here; any other exception
            // propagates to the caller.
            Log.Error($"Restore invalid profile (ID: {id}): {e.Message}.");
        }
    }

    public void SetProfile(Profile profile)
    {
        // The settings record the chosen ID immediately, while the session switch itself waits
        // until the collection processes its queue.
        _settingsManager.Profile = profile.ExtractedId;
        _sessionCollection.QueueSessionSelection(profile);
    }

    public List<ISessionLogic> GetSessionsForCurrentProfile()
    {
        var selectedProfile = _sessionCollection.SelectedProfile;

        // A session matches if it shares the selected profile's GroupId (both groupings non-null)
        // or has the same ExtractedId. Example: if the selected profile is in group G, a session
        // whose profile is also in G matches despite a different ID; without groupings, only the
        // same ID matches.
        return _sessionCollection.SessionLogics.Where(s =>
                (s.Profile.Grouping is not null && selectedProfile.Grouping is not null &&
                 s.Profile.Grouping.GroupId == selectedProfile.Grouping.GroupId) ||
                s.Profile.ExtractedId == selectedProfile.ExtractedId)
            .ToList();
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        GetSessionsForCurrentProfile().ForEach(s =>
        {
            // DateTimeOffset.MinValue resets the unavailable timestamp for every session in the
            // current profile's group.
            s.UnavailableAt = DateTimeOffset.MinValue;
            s.ClearLoginErrorMessage();
        });
    }

    public void SynchronizeProfile(Profile profile)
    {
        // Wraps the single profile in a one-element list for the collection's metadata sync.
        _sessionCollection.SynchronizeProfilesMetadata([profile]);
    }

    public void RemoveProfile(Profile profile)
    {
        if (profile is null)
        {
            // A null profile is only logged; nothing in storage or the collection changes.
            Log.Warn("Not possible to remove non existing profiles");
            return;
        }

        Log.Info($"Removing {profile.ToLogString()}.");

        _secureStorage.RemoveProfile(profile.ExtractedId);

        // Service has no access to credentials, so if we are service, we will not need to remove credentials.
        if (!_settingsManager.IsService)
        {
            _secureStorage.RemoveCredentials(profile.ExtractedId);
        }
        // The refresh token is keyed by the identity provider's name rather than the profile ID,
        // and it is removed in both service and non-service mode.
        _secureStorage.RemoveOidcRefreshToken(profile.IdentityProvider.Name);

        // Removal from the session collection is queued only after the storage entries have been
        // removed.
        _sessionCollection.QueueSessionRemoval(profile);
    }

    public List<Profile> FetchAllProfiles()
    {
        // Each stored ID is loaded and the null-forgiven results are passed together to
        // ToProfilesSafe.
        return _secureStorage.FetchProfileIds()
            .Select(id => _secureStorage.LoadProfile(id)!)
            .ToProfilesSafe();
    }

    private void SafeStoreProfile(Profile newProfile)
    {
        try
        {
            var profiles = FetchAllProfiles();
            // The new profile is compared against all stored profiles, and ExtractedId is read
            // only after the RenameIfExists call.
            newProfile.RenameIfExists(profiles);
            var id = newProfile.ExtractedId;
            _secureStorage.StoreProfile(id, newProfile.ToJsonString());
        }
        catch (Exception e) when (e is ArgumentNullException or FormatException or UrlException)
        {
            // On the listed exceptions the failure is logged and the profile is not stored; other
            // exceptions propagate.
            Log.Error($"Failed to store profile: {e.Message}.");
        }
    }

    public void StoreProfile(Profile profile, string? newCertificate)
    {
        // Apply the current global setting as default to new profiles.
        if (profile.IdentityProvider is IRememberMe rememberMe)
        {
            // Only identity providers implementing IRememberMe take the global default; others are
            // stored unchanged.
            rememberMe.RememberMe = _settingsManager.DefaultRememberMe;
        }

        SafeStoreProfile(profile);
        if (newCertificate is not null)
        {
            // The certificate is stored under the controller host even if SafeStoreProfile logged
            // a failure.
            _secureStorage.StoreCaCertificate(profile.ControllerUrl.Url.Host, newCertificate);
        }
    }

#nullable enable
    public Profile? FindProfile(Uri controllerUrl, string identityProviderName)
    {
        var profiles = FetchAllProfiles();
        // Returns the first stored profile whose URL matches by Uri.Equals and whose provider name
        // matches exactly; null if none match.
        foreach (var profile in profiles.Where(profile => profile.ControllerUrl.Url.Equals(controllerUrl) && profile.IdentityProvider.Name == identityProviderName))
        {
            return profile;
        }

        return null;
    }

    public void StoreProfileConfiguration(ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, List<ProfileContract> profiles)
    {
        // The list is serialized to JSON and keyed by the identifier's string form.
        _secureStorage.StoreProfileConfiguration(configuringCollectiveIdentifier.ToString(), profiles.ToJson());
    }

    public void DeleteProfileConfigurations()
    {
        // Fetching also removes the stored configurations; a null result ends the method early.
        var profileConfigurations = _secureStorage.GetAndDeleteProfileConfigurations();
        if (profileConfigurations is null)
        {
            return;
        }

        var returnAllProfileConfigurations = profileConfigurations.ToList();
    }

    public void RemoveConfiguringCollectiveForCaFingerprint(string caFingerprint)
    {
        // Works on the in-memory Profiles and uses exact string equality, unlike the
        // case-insensitive comparison in MigrateProfilesCaFingerprints.
        foreach (var profile in Profiles.Where(profile => profile.ConfiguringCollective == caFingerprint))
        {
            Log.Info($"Removing ConfiguringCollective from {profile.ToLogString()}.");
            profile.ConfiguringCollective = null;
            _secureStorage.StoreProfile(profile.ExtractedId, profile.ToJsonString());
        }
    }

    public IEnumerable<(ConfiguringCollectiveIdentifier ConfiguringCollective, List<ProfileContract> ProfileContracts)> GetAndDeleteProfileConfigurations()
    {
        var returnAllProfileConfigurations = new List<(ConfiguringCollectiveIdentifier, List<ProfileContract>)>();
        // A null result from storage is treated as an empty set.
        var profileConfigurations = _secureStorage.GetAndDeleteProfileConfigurations() ?? [];
        foreach (var (configuringCollective, profileConfiguration) in profileConfigurations)
        {
            try
            {
                // Each entry is parsed on its own, so one malformed entry is logged and skipped
                // while the others are still returned; all entries are already deleted from
                // storage.
                var profiles = profileConfiguration.ToArray<ProfileContract>();
                returnAllProfileConfigurations.Add((new ConfiguringCollectiveIdentifier(configuringCollective), profiles));
            }
            catch (Exception e) when (e is FormatException or JsonException)
            {
                Log.Error($"Failed to apply profile configuration: {e.Message}");
            }
        }

        return returnAllProfileConfigurations;
    }

    public void ClearRememberMe()
    {
        // The null-conditional gives a null provider when no profile is selected, so the type
        // check fails and nothing happens.
        var identityProvider = SelectedProfile?.IdentityProvider;
        if (identityProvider is IRememberMe rememberMe)
        {
            rememberMe.RememberMe = false;
            _sessionCollection.UpdateIdentityProvider(identityProvider);
            // SelectedProfile cannot be null here, because the non-null provider was read from it.
            _secureStorage.StoreProfile(SelectedProfile!.ExtractedId, SelectedProfile.ToJsonString());
        }
    }

    /// <summary>
    /// Ensures any stored profile using current or stale ca certificate fingerprint will be updated.
    /// </summary>
    public void MigrateProfilesCaFingerprints(string currentCaCertificateFingerprint, string nextCaCertificateFingerprint)
    {
        var profiles = FetchAllProfiles();
        var shouldSynchronize = false;
        foreach (var profile in profiles)
        {
            var migrateProfile = false;
            // Comparison ignores case. Example: a current value of "ab12" matches a stored "AB12",
            // and the field is replaced by the next fingerprint.
            if (currentCaCertificateFingerprint.Equals(profile.CaFingerprint, StringComparison.InvariantCultureIgnoreCase))
            {
                profile.CaFingerprint = nextCaCertificateFingerprint;
                migrateProfile = true;
            }

            if (currentCaCertificateFingerprint.Equals(profile.ConfiguringCollective, StringComparison.InvariantCultureIgnoreCase))
            {
                profile.ConfiguringCollective = nextCaCertificateFingerprint;
                migrateProfile = true;
            }

            // A profile is rewritten to storage only if its CaFingerprint or its
            // ConfiguringCollective matched.
            if (!migrateProfile)
            {
                continue;
            }

            shouldSynchronize = true;
            _secureStorage.StoreProfile(profile.ExtractedId, profile.ToJsonString());
        }

        if (shouldSynchronize)
        {
            // Synchronizes the metadata of all loaded profiles, not just the migrated ones, then
            // discards any stored profile configurations.
            _sessionCollection.SynchronizeProfilesMetadata(profiles);
            _secureStorage.GetAndDeleteProfileConfigurations();
        }
    }

    /// <summary>
    /// Wipe profiles, clear remembered state and unselect active profile.
    /// Only used in web client to "wipe" profiles when storage mechanism is cleared due to possible storage collision.
    /// </summary>
    public async Task ReloadProfilesForWebAsync()
    {
        _secureStorage.Wipe();
        // Storage is wiped before the sessions are cleared and awaited.
        await _sessionCollection.ClearSessionsAsync().ConfigureAwait(false);
    }
}
