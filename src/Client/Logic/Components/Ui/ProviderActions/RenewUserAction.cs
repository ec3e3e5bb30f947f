/*
 * Four renewal prompts derive from RenewUserAction. Credential and certificate-PIN prompts carry a
 * settable answer field, and the SAML and OIDC prompts carry only their Type tag.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user to renew the session's sign-in; the kind depends on the identity provider.
/// </summary>
public abstract class RenewUserAction : UserAction
{
    /// <summary>
    /// The UserAction defaults apply here: TextNegative and the group id are null, so GroupIds
    /// stays empty, and Cancelable is true.
    /// </summary>
    protected RenewUserAction(string id, string message)
        : base(id, message)
    {
    }
}

public class RenewCredentialsAction : RenewUserAction
{
    public RenewCredentialsAction(string id, string message)
        : base(id, message)
    {
    }

    public string Password { get; set; }

    public override string ToString() => "Message: " + Message;

    public override string Type => "renewCredentials";
}

public class RenewCertificatePinAction : RenewUserAction
{
    public RenewCertificatePinAction(string id, string message)
        : base(id, message)
    {
    }

    public string Pin { get; set; }

    public override string ToString() => "Message: " + Message;

    public override string Type => "renewCertificatePin";
}

public class RenewSamlTokenAction : RenewUserAction
{
    public RenewSamlTokenAction(string id, string message)
        : base(id, message)
    {
    }

    public override string Type => "renewSamlToken";
}

public class RenewOidcTokenAction : RenewUserAction
{
    public RenewOidcTokenAction(string id, string message)
        : base(id, message)
    {
    }

    public override string Type => "renewOidcToken";
}
