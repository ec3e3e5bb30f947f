namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user to confirm a profile configuration update; errors of the update are shown on it.
/// </summary>
public class ProfileConfigurationUpdateAction : UserAction
{
    public const string FixedId = "profile-configuration-update";

    public ProfileConfigurationUpdateAction()
        : base(FixedId, null)
    {
    }

    public override string Type => "profileConfigurationUpdate";
}
