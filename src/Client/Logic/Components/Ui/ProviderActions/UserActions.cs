using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// One-time password prompt of a remedy or of an MFA renewal; the OTP seed fills the kind
/// (push, FIDO2, typed) and the timeout.
/// </summary>
public class OtpAction : UserAction
{
    public OtpAction(string id, string message, RemedyProperties remedyProperties, string textNegative = null, bool cancelable = false, string groupId = null)
        : base(id, message, textNegative, groupId, cancelable)
    {
        RemedyProperties = remedyProperties;
        OriginalMessage = message;
    }

    public RemedyProperties RemedyProperties { get; }
    public string OriginalMessage { get; }
    public PushOtpTask PushTask { get; set; }
    public int Timeout { get; set; }
    public bool SendPassword { get; set; }
    public bool IsPush { get; set; }
    public bool IsFido2 { get; set; }
    public bool Initializing { get; set; }
    public string Otp { get; set; }
    public string RadiusState { get; set; }
    public string Fido2Pin { get; set; }
    public bool Fido2PinRequired { get; set; }
    public ErrorMessage ExtraErrorMessage { get; set; }

    public Task StopTaskAsync()
    {
        throw new NotImplementedException("User actions: action classes, UserActionLifeCycleLogic, prompts and their answers");
    }

    public override string Type => "otp";
}

/// <summary>
/// Asks the user for a reason; the answer becomes a device claim under ClaimsSuffix.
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

    public override string Type => "reason";
}

/// <summary>
/// Notice that the password expires soon. Every such notice shares one id.
/// </summary>
public class PasswordExpirationAction : UserAction
{
    private const string FixedId = "password-expiration";

    public PasswordExpirationAction(string message, DateTimeOffset expires)
        : base(FixedId, message)
    {
        Expires = expires;
    }

    public DateTimeOffset Expires { get; }

    public override string Type => "passwordExpiration";
}

/// <summary>
/// Asks the user to apply a profile configuration sent by the controller. Every such prompt
/// shares one id.
/// </summary>
public class ProfileConfigurationUpdateAction : UserAction
{
    private const string FixedId = "profile-configuration-update";

    public ProfileConfigurationUpdateAction()
        : base(FixedId, null)
    {
    }

    public override string Type => "profileConfigurationUpdate";
}

/// <summary>
/// Notice that an app shortcut could not be opened on this platform. Every such notice shares
/// one id.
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

/// <summary>
/// Base of the prompts that renew the sign-in of the current identity provider.
/// </summary>
public abstract class RenewUserAction : UserAction
{
    protected RenewUserAction(string id, string message, string groupId = null)
        : base(id, message, null, groupId)
    {
    }
}

public class RenewCredentialsAction : RenewUserAction
{
    public RenewCredentialsAction(string id, string message, string groupId = null)
        : base(id, message, groupId)
    {
    }

    public string Password { get; set; }

    public override string Type => "renewCredentials";
}

public class RenewCertificatePinAction : RenewUserAction
{
    public RenewCertificatePinAction(string id, string message, string groupId = null)
        : base(id, message, groupId)
    {
    }

    public string Pin { get; set; }

    public override string Type => "renewCertificatePin";
}

public class RenewSamlTokenAction : RenewUserAction
{
    public RenewSamlTokenAction(string id, string message, string groupId = null)
        : base(id, message, groupId)
    {
    }

    public override string Type => "renewSamlToken";
}

public class RenewOidcTokenAction : RenewUserAction
{
    public RenewOidcTokenAction(string id, string message, string groupId = null)
        : base(id, message, groupId)
    {
    }

    public override string Type => "renewOidcToken";
}
