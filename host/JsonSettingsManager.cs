/*
 * Keeps the client's settings as one HostSettings object in memory, read from settings.json when
 * constructed and written back at once, so a first start leaves a file of defaults on disk. Every
 * read goes through Get and every change through Update, and both take the same lock. Update runs
 * the change, then Save writes a .tmp file and moves it over settings.json, so the file is
 * replaced in one move rather than rewritten in place. The ISettingsManager properties map onto
 * HostSettings fields. ControllerUrl is kept as a string, and the admin profile list is copied on
 * the way in and on the way out.
 */
using System.Text.Json.Serialization;
using Shared.Client;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Utility.Json;

namespace Shared.Host;

/// <summary>
/// What settings.json in the settings folder holds: the client's settings, the ports of the
/// local channels (0 = pick a free one), and what a UI reported about its system.
/// </summary>
public class HostSettings
{
    public int UiPort { get; set; }
    /// <summary>
    /// Program also passes this port to the Lite client as its gateway relay port.
    /// </summary>
    public int VpnDriverPort { get; set; }
    public int ConfiguratorPort { get; set; }
    /// <summary>How often the device claims are refreshed, in milliseconds; 0 = the default (5 minutes).</summary>
    public int DeviceClaimsUpdateInterval { get; set; }
    public string ControllerUrl { get; set; }
    /// <summary>
    /// The getter hands out a copy and the setter stores a copy, turning null into an empty list,
    /// so callers never hold the stored list.
    /// </summary>
    public List<string> ProfilesControlledByAdminCollectives { get; set; } = new();
    public string ScriptsPath { get; set; }
    public bool AutoStart { get; set; }
    public bool AutoSaml { get; set; }
    public bool HasPendingVersionUpdate { get; set; }
    public bool HasUserApproval { get; set; }
    public List<string> DefaultProfiles { get; set; }
    public bool UseSafariForAuthentication { get; set; }
    public bool PinCaching { get; set; }
    public string Profile { get; set; }
    public string ManagedAppConfig { get; set; }
    public UiControllerSettingsContract UiControllerSettings { get; set; }
    public bool NoIntroMessage { get; set; }
    public string ConfirmedMessageOfTheDay { get; set; }
    public string Locale { get; set; }
    /// <summary>The locale a UI reported through setSystemInformation (the device claim's), apart from setLocale's.</summary>
    public string SystemLocale { get; set; }
    public string OsName { get; set; }
    public string DeviceId { get; set; }
    public BrowserInformation Browser { get; set; }
}

/// <summary>
/// The settings manager over settings.json in the settings folder; every write is saved at once.
/// </summary>
public class JsonSettingsManager : ISettingsManager
{
    public const string FileName = "settings.json";
    private readonly string _path;
    private readonly object _lock = new();
    private HostSettings _data;

    public JsonSettingsManager(string settingsFolder)
    {
        Directory.CreateDirectory(settingsFolder);
        _path = Path.Combine(settingsFolder, FileName);
        // A file whose content deserializes to null is treated like a missing file: the defaults
        // are used.
        _data = File.Exists(_path) ? Serializer.ToObject<HostSettings>(File.ReadAllText(_path)) ?? new HostSettings() : new HostSettings();
        // Saving here, before anything changed, creates settings.json on first start and rewrites
        // an existing one in the indented form.
        Save();
    }

    /// <summary>
    /// Hands out the live object without the lock. Fields are read directly (the ports, DeviceId,
    /// Locale), but a change made through it is saved only by the next Update.
    /// </summary>
    [JsonIgnore] public HostSettings Data => _data;

    /// <summary>
    /// Set for the web client (its UI keeps the secure storage).
    /// </summary>
    public bool IsWeb { get; init; }

    private T Get<T>(Func<HostSettings, T> get)
    {
        lock (_lock) { return get(_data); }
    }

    /// <summary>
    /// Changes the settings and writes the file.
    /// </summary>
    public void Update(Action<HostSettings> change)
    {
        lock (_lock)
        {
            change(_data);
            Save();
        }
    }

    /// <summary>
    /// Runs under _lock from Update, or in the constructor before the object is shared.
    /// </summary>
    private void Save()
    {
        var temp = _path + ".tmp";
        File.WriteAllText(temp, Serializer.ToJson(_data, Serializer.IndentedJson));
        File.Move(temp, _path, true);
    }

    /// <summary>
    /// The stored interval replaces only the default's DeviceClaimsUpdateInterval, and only when
    /// positive. For example, 60000 gives the default timeouts with 60000, while 0 or -5 gives the
    /// defaults unchanged.
    /// </summary>
    public TimeoutSettings TimeoutSettings => Get(d => d.DeviceClaimsUpdateInterval) is > 0 and var interval
        ? TimeoutSettings.DefaultTimeouts with { DeviceClaimsUpdateInterval = interval } : TimeoutSettings.DefaultTimeouts;
    public Uri ControllerUrl
    {
        // A stored string that is not an absolute URI makes new Uri throw on read.
        get => Get(d => d.ControllerUrl is { } url ? new Uri(url) : null);
        set => Update(d => d.ControllerUrl = value?.ToString());
    }
    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => Get(d => d.ProfilesControlledByAdminCollectives.ToList());
        set => Update(d => d.ProfilesControlledByAdminCollectives = value?.ToList() ?? new List<string>());
    }
    /// <summary>
    /// An unset path falls back to a "scripts" folder beside settings.json. For example, settings
    /// in /srv/client give /srv/client/scripts.
    /// </summary>
    public string ScriptsPath => Get(d => d.ScriptsPath) ?? Path.Combine(Path.GetDirectoryName(_path), "scripts");
    public bool AutoStart { get => Get(d => d.AutoStart); set => Update(d => d.AutoStart = value); }
    public bool AutoSaml { get => Get(d => d.AutoSaml); set => Update(d => d.AutoSaml = value); }
    public bool HasPendingVersionUpdate { get => Get(d => d.HasPendingVersionUpdate); set => Update(d => d.HasPendingVersionUpdate = value); }
    public bool HasUserApproval { get => Get(d => d.HasUserApproval); set => Update(d => d.HasUserApproval = value); }
    /// <summary>
    /// Unlike ProfilesControlledByAdminCollectives, this returns and stores the list itself, and a
    /// null stays null.
    /// </summary>
    public List<string> DefaultProfiles { get => Get(d => d.DefaultProfiles); set => Update(d => d.DefaultProfiles = value); }
    public bool UseSafariForAuthentication { get => Get(d => d.UseSafariForAuthentication); set => Update(d => d.UseSafariForAuthentication = value); }
    public bool PinCaching { get => Get(d => d.PinCaching); set => Update(d => d.PinCaching = value); }
    public string Profile { get => Get(d => d.Profile); set => Update(d => d.Profile = value); }
    public string ManagedAppConfig { get => Get(d => d.ManagedAppConfig); set => Update(d => d.ManagedAppConfig = value); }
    public UiControllerSettingsContract UiControllerSettings { get => Get(d => d.UiControllerSettings); set => Update(d => d.UiControllerSettings = value); }
    public bool NoIntroMessage { get => Get(d => d.NoIntroMessage); set => Update(d => d.NoIntroMessage = value); }
    public string ConfirmedMessageOfTheDay { get => Get(d => d.ConfirmedMessageOfTheDay); set => Update(d => d.ConfirmedMessageOfTheDay = value); }

    /// <summary>
    /// Drops every setting but the channel ports.
    /// </summary>
    public void Wipe() => Update(d => _data = new HostSettings { UiPort = d.UiPort, VpnDriverPort = d.VpnDriverPort, ConfiguratorPort = d.ConfiguratorPort });
}
