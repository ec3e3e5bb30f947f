using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
	/// <summary>
	/// The app shortcuts the user may launch; GetShortcuts returns a copy, so a reader never sees
	/// the list change under it.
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

	/// <summary>
	/// One app shortcut; Uri is what is launched.
	/// </summary>
	public class AppShortcut
	{
		[JsonPropertyName("uri")]
		public string Uri { get; set; }
	}
}
