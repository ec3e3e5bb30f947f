namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Base of the prompts and notices the session shows (not the login forms). The group id, when
/// given, is the first entry of GroupIds.
/// </summary>
public abstract class UserAction : ProcessingAction, IUserAction
{
    protected UserAction(string id, string message, string textNegative = null, string groupId = null, bool cancelable = true)
    {
        Id = id;
        Message = message;
        TextNegative = textNegative;
        Cancelable = cancelable;
        if (groupId != null)
        {
            GroupIds.Add(groupId);
        }
    }

    public string Id { get; }
    public string Message { get; set; }
    public string TextNegative { get; }
    public bool Cancelable { get; }
    public abstract string Type { get; }
    public string Source { get; set; }
    public bool ShowFullscreen { get; set; }
    public bool Dismissable { get; set; }
    public bool NotSupported { get; set; }
    public bool Prioritized { get; set; }
    public bool ShowSuccessfulCheck { get; set; }
}
