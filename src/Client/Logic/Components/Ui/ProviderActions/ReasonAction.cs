namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user for an access reason, stored as a device claim under ClaimsSuffix.
/// </summary>
public class ReasonAction : UserAction
{
    public ReasonAction(string id, string claimsSuffix, string message, string displayName, string groupId)
        : base(id, message, null, groupId)
    {
        ClaimsSuffix = claimsSuffix;
        DisplayName = displayName;
    }

    public string ClaimsSuffix { get; }
    public string DisplayName { get; }
    public string Reason { get; set; }

    public override string ToString() => "Message: " + Message;

    public override string Type => "reason";
}
