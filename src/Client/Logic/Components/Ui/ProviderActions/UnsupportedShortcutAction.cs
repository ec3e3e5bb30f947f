namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Tells the user that a shortcut from Source cannot be opened.
/// </summary>
public class UnsupportedShortcutAction : UserAction
{
    private const string FixedId = "unsupported-shortcut";

    public UnsupportedShortcutAction(string source)
        : base(FixedId, null)
    {
        Source = source;
    }

    public override string Type => "unsupportedShortcut";
}
