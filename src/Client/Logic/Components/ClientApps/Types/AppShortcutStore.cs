namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// One app shortcut offered to the user.
/// </summary>
public class AppShortcut
{
    public string Uri { get; set; }
}

/// <summary>
/// The app shortcuts of a session.
/// </summary>
public class AppShortcutStore
{
    private readonly List<AppShortcut> _shortcuts = new();

    public IEnumerable<AppShortcut> GetShortcuts()
    {
        lock (_shortcuts)
        {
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
