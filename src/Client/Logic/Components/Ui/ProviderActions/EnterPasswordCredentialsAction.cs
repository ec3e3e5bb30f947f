using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Action that is sent to the web browser UI in an unsigned form to notify
/// the user when user interaction (password) is needed.
/// 
/// This action is used when the user interaction is initiated from the client
/// and not when the user interaction is requested remotely from Admin Interface.
/// </summary>
public class EnterPasswordCredentialsAction : UserAction
{
    public EnterPasswordCredentialsAction(string id, string message, RemedyProperties remedyProperties, string groupId)
        : base(id, message, null, groupId) => RemedyProperties = remedyProperties;

    public RemedyProperties RemedyProperties { get; }
    /// <summary>
    /// Held as a plain string; ToString leaves it out, so no text made from this action shows it.
    /// </summary>
    public string Password { get; set; }

    public override string ToString() => $"RemedyProperties: {RemedyProperties}, Message: {Message}";

    public override string Type => "enterPasswordCredentials";
}
