/*
 * Holds the app shortcuts handed to the UI, each serialized with lower-case JSON names. The store
 * keeps its own list and every read or clear takes a lock on it.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// One app shortcut offered to the user.
/// </summary>
public class AppShortcut
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("site")]
    public string Site { get; set; }

    [JsonPropertyName("uri")]
    public string Uri { get; set; }
}

/// <summary>
/// The app shortcuts of a session.
/// </summary>
public class AppShortcutStore
{
    private readonly List<AppShortcut> _shortcuts = new();

    public AppShortcutStore()
    {
    }

    public AppShortcutStore(IEnumerable<AppShortcut> shortcuts)
    {
        // The entries are copied into the store's own list, so later changes to the source
        // collection do not show here.
        _shortcuts.AddRange(shortcuts);
    }

    [JsonPropertyName("shortcuts")]
    public List<AppShortcut> Shortcuts => GetShortcuts().ToList();

    public IEnumerable<AppShortcut> GetShortcuts()
    {
        lock (_shortcuts)
        {
            // A copy is returned, so a caller can enumerate it while Clear runs on another thread.
            return _shortcuts.ToList();
        }
    }

    public void Clear()
    {
        lock (_shortcuts)
        {
            _shortcuts.Clear();
        }
    }
}
