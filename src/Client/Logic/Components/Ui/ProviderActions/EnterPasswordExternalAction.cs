using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Action that is sent to the web browser UI in an unsigned form to notify
/// the user when user interaction of a password from an external password manager is needed.
/// 
/// This action is used when the user interaction is initiated from the client
/// and not when the user interaction is requested remotely from Admin Interface.
/// </summary>
public class EnterPasswordExternalAction : UserAction
{
    public EnterPasswordExternalAction(string id, string message, RemedyProperties remedyProperties, string groupId, string name)
        : base(id, message, null, groupId)
    {
        RemedyProperties = remedyProperties;
        Name = name;
    }

    /// <summary>
    /// Name identifies the external source the password comes from.
    /// </summary>
    public RemedyProperties RemedyProperties { get; }
    public string Name { get; }

    public override string Type => "enterPasswordExternal";
}
