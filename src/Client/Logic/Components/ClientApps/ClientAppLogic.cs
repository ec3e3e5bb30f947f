/*
 * Builds the list of app shortcuts the UI offers for the session. SitesLogic raises an apps update
 * per site, and HandleAppsUpdated replaces that site's shortcuts in a shared dictionary under a
 * lock. ParseEntitlementToken decides whether any shortcuts are offered at all. ProcessAsync keeps
 * the shortcuts whose key matches the name of a connected site, or none when not entitled, and
 * hands a new AppShortcutStore to the action center only when the serialized list differs from the
 * last one published. Dispose removes the event handler.
 */
using System.Text.Json;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// Keeps the session's app shortcuts in line with its entitlements and the gateways' app updates:
/// the apps of the sites that are connected, while the session holds entitlements.
/// </summary>
public class ClientAppLogic : IDisposable
{
    private readonly SitesLogic _sitesLogic;
    private readonly IActionCenter _actionCenter;
    /// <summary>
    /// Keyed by the site id given with each apps update; the event handler and ProcessAsync both
    /// use it, so every access holds the lock.
    /// </summary>
    private readonly Dictionary<string, List<AppShortcut>> _appsBySite = new();
    private bool _entitled;
    /// <summary>
    /// Starts as an empty string rather than "[]", so the first ProcessAsync always publishes, even
    /// an empty list.
    /// </summary>
    private string _published = "";

    public ClientAppLogic(SitesLogic sitesLogic, IActionCenter actionCenter)
    {
        _sitesLogic = sitesLogic;
        _actionCenter = actionCenter;
        _sitesLogic.OnAppsUpdated += HandleAppsUpdated;
    }

    public void ParseEntitlementToken(IEnumerable<SiteEntitlements> siteEntitlements)
    {
        // A null collection counts as zero. Example: two sites with 0 and 3 entitlements sum to 3,
        // so shortcuts are offered.
        var entitlements = siteEntitlements?.Sum(site => site.Entitlements.Count) ?? 0;
        Log.Debug($"{entitlements} entitlement(s) for the app list.");
        _entitled = entitlements > 0;
    }

    /// <summary>
    /// Publishes the shortcut list to the UI when it changed.
    /// </summary>
    public Task ProcessAsync()
    {
        var connectedSites = _sitesLogic.GetSites().Where(site => site.Connected).Select(site => site.Name).ToHashSet();
        List<AppShortcut> shortcuts;
        lock (_appsBySite)
        {
            shortcuts = _entitled
                ? _appsBySite.Where(apps => connectedSites.Contains(apps.Key)).SelectMany(apps => apps.Value).ToList()
                : new List<AppShortcut>();
        }

        // Comparing the JSON catches a change in content or order; an unchanged list is not
        // published again.
        var published = JsonSerializer.Serialize(shortcuts);
        if (published != _published)
        {
            _published = published;
            Log.Info($"{shortcuts.Count} app shortcut(s).");
            _actionCenter.AppShortcutStore = new AppShortcutStore(shortcuts);
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _sitesLogic.OnAppsUpdated -= HandleAppsUpdated;
    }

    private void HandleAppsUpdated(string siteId, AppsContract apps)
    {
        // Apps without a string "uri" property are dropped; a missing name falls back to the app's
        // key, so app "mail" with only a uri is shown as "mail".
        var shortcuts = apps.Apps.Select(app => new AppShortcut
        {
            Id = app.Key,
            Name = Text(app.Value, "name") ?? app.Key,
            Site = siteId,
            Uri = Text(app.Value, "uri")
        }).Where(shortcut => shortcut.Uri != null).ToList();
        lock (_appsBySite)
        {
            // The site's whole list is replaced, so an app missing from a later update disappears,
            // and an update with no apps empties the site's list.
            _appsBySite[siteId] = shortcuts;
        }
    }

    private static string Text(AppContract app, string name)
    {
        // A property that exists but is not a JSON string, such as a number or null, counts as
        // missing.
        return app.Properties.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
}
