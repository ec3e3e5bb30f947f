using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Url;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The profile operations of the UI and the sessions over Setup: creating a profile from a link,
/// switching, removing, and applying the profile configurations that the controller sends.
/// The UI and the logic loop call it at the same time, so the operations that change the stored
/// profiles run one at a time.
/// </summary>
public class SetupLogic
{
    private const int MinimumSecondsBetweenRetries = 60;

    private readonly Setup _setup;
    private readonly ISettingsManager _settingsManager;
    private readonly Func<ControllerLoginApi> _createControllerLoginApi;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public SetupLogic(Setup setup, ISettingsManager settingsManager, Func<ControllerLoginApi> createControllerLoginApi)
    {
        _setup = setup;
        _settingsManager = settingsManager;
        _createControllerLoginApi = createControllerLoginApi;
    }

    /// <summary>
    /// Raised after every change of the profiles.
    /// </summary>
    public event Action OnSetupUpdated;

    /// <summary>
    /// Makes a profile from a link: the controller's CA is fetched and checked against the link's
    /// fingerprint, the identity provider is looked up by name, and the profile is stored and
    /// selected. A link for a stored profile selects that profile. Errors come as
    /// ErrorMessageException with the user's message.
    /// </summary>
    public async Task<Profile> CreateNewProfileAsync(string url)
    {
        Uri controllerUri;
        Provider.Contracts.UrlConfigContract urlConfig;
        try
        {
            controllerUri = UrlFormatter.ValidateControllerUrl(url, ControllingCollectives(), out urlConfig);
        }
        catch (UrlException e)
        {
            Log.Warn($"Profile link refused: {e.Message}");
            throw new ErrorMessageException(e.UserFriendlyError);
        }

        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            var profile = _setup.FindProfile(controllerUri, urlConfig.IdentityProviderName);
            if (profile == null)
            {
                var controllerUrl = new ControllerUrl(controllerUri, null);
                var (identityProvider, newCertificate, newFingerprint) = await Task.Run(() =>
                    InitializeController(controllerUrl, urlConfig.CaFingerprint, urlConfig.IdentityProviderName))
                    .ConfigureAwait(false);
                profile = new Profile(string.IsNullOrEmpty(urlConfig.ProfileName) ? controllerUri.Host : urlConfig.ProfileName,
                    controllerUrl, newFingerprint ?? urlConfig.CaFingerprint, identityProvider);
                _setup.StoreProfile(profile, newCertificate);
                _setup.Preload();
                Log.Info($"Created {profile.ToLogString()}.");
            }

            _setup.SetProfile(profile);
            return profile;
        }
        finally
        {
            _lock.Release();
            OnSetupUpdated?.Invoke();
        }
    }

    public IEnumerable<Profile> ListProfiles()
    {
        return _setup.Profiles;
    }

    public Profile? FindProfile(Uri controllerUrl, string identityProviderName)
    {
        return _setup.FindProfile(controllerUrl, identityProviderName);
    }

    /// <summary>
    /// Selects the stored profile with this id; an unknown id changes nothing.
    /// </summary>
    public Task SetProfileAsync(string id)
    {
        _setup.SetProfile(id);
        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    public async Task RemoveProfileAsync(Profile profile)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            _setup.RemoveProfile(profile);
        }
        finally
        {
            _lock.Release();
        }

        OnSetupUpdated?.Invoke();
    }

    public async Task ReloadProfilesForWebAsync()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await _setup.ReloadProfilesForWebAsync().ConfigureAwait(false);
            _setup.Preload();
        }
        finally
        {
            _lock.Release();
        }

        OnSetupUpdated?.Invoke();
    }

    public Task AcceptUserApprovalAsync()
    {
        _setup.AcceptUserApproval();
        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The start-up of the setup (BusinessLogic.WaitForReady): the stored profiles loaded, the
    /// stored selected profile restored, loading cleared. Stored profile configurations wait for
    /// the user's "apply" or the next sign-out (ApplyProfileConfigurationsFromDiskAsync).
    /// </summary>
    public Task StartUpAsync()
    {
        _setup.Preload();
        if (!string.IsNullOrEmpty(_settingsManager.Profile))
        {
            _setup.SetProfile(_settingsManager.Profile);
        }

        _setup.Loading = false;
        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stores the controller's profile configuration; true when the user should be offered to apply it.
    /// A configuration not controlled by the administrator hands the collective's profiles back to
    /// the user. Applied directly, it is applied at once and nothing is offered.
    /// </summary>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
    {
        var fingerprint = configuringCollectiveIdentifier.CaFingerprint;
        var collectives = (_settingsManager.ProfilesControlledByAdminCollectives ?? []).ToList();
        if (!profileSettings.ControlledByAdmin)
        {
            if (collectives.RemoveAll(collective => string.Equals(collective, fingerprint, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                _settingsManager.ProfilesControlledByAdminCollectives = collectives;
            }

            _setup.RemoveConfiguringCollectiveForCaFingerprint(fingerprint);
            return false;
        }

        if (!collectives.Contains(fingerprint, StringComparer.OrdinalIgnoreCase))
        {
            collectives.Add(fingerprint);
            _settingsManager.ProfilesControlledByAdminCollectives = collectives;
        }

        var contracts = profileSettings.Profiles ?? [];
        _setup.StoreProfileConfiguration(configuringCollectiveIdentifier, contracts);
        if (applyProfilesDirectly)
        {
            _ = ApplyProfileConfigurationsFromDiskAsync();
            return false;
        }

        var configured = _setup.Profiles.Where(profile => profile.ConfiguringCollective == fingerprint).ToList();
        var configurations = ToConfigurations(contracts);
        var same = configured.Count == configurations.Count && configurations.All(configuration =>
            configured.Any(profile => configuration.IsSameProfileAs(profile) && profile.Name == configuration.Name &&
                                      profile.Priority == configuration.Priority && profile.Grouping == configuration.Grouping));
        return !same;
    }

    /// <summary>
    /// Applies the stored profile configurations: a listed profile is created (its controller
    /// checked as for a link) or updated, a profile of the collective that is no longer listed is
    /// removed.
    /// </summary>
    public async Task ApplyProfileConfigurationsFromDiskAsync()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            foreach (var (collective, contracts) in _setup.GetAndDeleteProfileConfigurations())
            {
                Log.Info($"Applying {contracts.Count} profile(s) configured by {collective}.");
                var stored = _setup.FetchAllProfiles();
                var configurations = ToConfigurations(contracts);
                foreach (var profile in stored.Where(profile => profile.ConfiguringCollective == collective.CaFingerprint &&
                                                                !configurations.Any(c => c.IsSameProfileAs(profile))))
                {
                    _setup.RemoveProfile(profile);
                }

                foreach (var configuration in configurations)
                {
                    await ApplyProfileConfigurationAsync(configuration, collective, stored).ConfigureAwait(false);
                }
            }

            _setup.Preload();
        }
        finally
        {
            _lock.Release();
        }

        OnSetupUpdated?.Invoke();
    }

    private async Task ApplyProfileConfigurationAsync(ProfileConfiguration configuration,
        ConfiguringCollectiveIdentifier collective, List<Profile> stored)
    {
        var existing = stored.FirstOrDefault(configuration.IsSameProfileAs);
        var identityProvider = existing?.IdentityProvider;
        string newCertificate = null;
        var fingerprint = configuration.CaFingerprint;
        if (identityProvider == null)
        {
            try
            {
                (identityProvider, newCertificate, var newFingerprint) = await Task.Run(() => InitializeController(
                    configuration.ControllerUrl, configuration.CaFingerprint, configuration.IdentityProviderName))
                    .ConfigureAwait(false);
                fingerprint = newFingerprint ?? fingerprint;
            }
            catch (ErrorMessageException e)
            {
                Log.Error($"Configured profile {configuration.ToLogString()} could not be created: {e.Message}");
                return;
            }
        }

        var profile = new Profile(configuration, identityProvider, collective.CaFingerprint) { CaFingerprint = fingerprint };
        _setup.StoreProfile(profile, newCertificate);
        // A profile with a running session takes the new name and metadata there too.
        _setup.SynchronizeProfile(profile);
    }

    /// <summary>
    /// For the fallback profile of a group: true when a preferred profile of the group (weight
    /// above 0) has not failed within the last minute, so it is worth trying again.
    /// </summary>
    public bool ShouldTryReconnectOnTokenRenewal()
    {
        if (_setup.SelectedProfile == null)
        {
            return false;
        }

        var now = DateTimeOffset.UtcNow;
        return _setup.GetSessionsForCurrentProfile().Any(session =>
            session.Profile.Grouping?.Weight > 0 &&
            (now - session.UnavailableAt).TotalSeconds > MinimumSecondsBetweenRetries);
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        if (_setup.SelectedProfile == null)
        {
            return;
        }

        _setup.ResetAllUnavailableAtForCurrentProfileGroup();
    }

    /// <summary>
    /// Selects the selected profile again, so its group's session is chosen anew.
    /// </summary>
    public void RefreshSelectedProfile()
    {
        var selected = _setup.SelectedProfile;
        if (selected != null)
        {
            _setup.SetProfile(selected);
        }
    }

    /// <summary>
    /// The collectives whose profiles the administrator controls: those that configured a
    /// profile, and those the settings keep.
    /// </summary>
    private List<string> ControllingCollectives()
    {
        return _setup.Profiles.Select(profile => profile.ConfiguringCollective)
            .Concat(_settingsManager.ProfilesControlledByAdminCollectives ?? [])
            .Where(collective => !string.IsNullOrEmpty(collective))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// The first profile of a configuration has the highest priority.
    /// </summary>
    private static List<ProfileConfiguration> ToConfigurations(List<ProfileContract> contracts)
    {
        return contracts.Select((contract, index) => new ProfileConfiguration(contract, contracts.Count - index)).ToList();
    }

    private (IdentityProvider IdentityProvider, string NewCertificate, string NewFingerprint) InitializeController(
        ControllerUrl controllerUrl, string caFingerprint, string identityProviderName)
    {
        using var controllerLoginApi = _createControllerLoginApi();
        try
        {
            controllerLoginApi.InitializeController(controllerUrl, caFingerprint, identityProviderName, null,
                out var identityProvider, out var newCertificate, out var newFingerprint);
            return (identityProvider, newCertificate, newFingerprint);
        }
        catch (Exception e) when (e is System.IO.IOException or Ssl.Exceptions.CertificateInvalidException)
        {
            Log.Error($"Controller '{controllerUrl}' could not be asked for the identity provider: {e.Message}");
            throw new IOErrorMessageException(Resources.DisplayMessages.ControllerConnectionError);
        }
    }
}
