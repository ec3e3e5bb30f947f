using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The profile operations of the UI and the sessions over Setup: creating a profile from a link,
/// switching, removing, and applying the profile configurations that the controller sends.
/// </summary>
public class SetupLogic
{
    private readonly Setup _setup;
    private readonly ISettingsManager _settingsManager;
    private readonly Func<ControllerLoginApi> _createControllerLoginApi;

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

    public Task<Profile> CreateNewProfileAsync(string url)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public IEnumerable<Profile> ListProfiles()
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public Profile? FindProfile(Uri controllerUrl, string identityProviderName)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public Task SetProfileAsync(string id)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public Task RemoveProfileAsync(Profile profile)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public Task ReloadProfilesForWebAsync()
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public Task AcceptUserApprovalAsync()
    {
        _setup.AcceptUserApproval();
        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The start-up of the setup (BusinessLogic.WaitForReady): the stored profiles loaded, the
    /// stored selected profile restored, loading cleared. Default profiles and pending profile
    /// configurations are left to the profiles issue.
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
    /// </summary>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public Task ApplyProfileConfigurationsFromDiskAsync()
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public bool ShouldTryReconnectOnTokenRenewal()
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public void RefreshSelectedProfile()
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }
}
