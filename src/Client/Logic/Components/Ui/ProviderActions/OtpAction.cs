using System.Threading.Tasks;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks for a second factor: a typed code, a push confirmation or a FIDO2 authenticator. The OTP
/// seed fills in which kind it is; OriginalMessage keeps the text as received.
/// </summary>
public class OtpAction : UserAction
{
    public OtpAction(string id, string message, RemedyProperties remedyProperties, string textNegative = null,
        bool cancelable = true, string groupId = null)
        : base(id, message, textNegative, groupId, cancelable)
    {
        RemedyProperties = remedyProperties;
        OriginalMessage = message;
    }

    public RemedyProperties RemedyProperties { get; }
    public string OriginalMessage { get; }
    public bool Initializing { get; set; } = true;
    public bool IsPush { get; set; }
    public bool IsFido2 { get; set; }
    public int Timeout { get; set; }
    public bool SendPassword { get; set; }
    public string RadiusState { get; set; }
    public PushOtpTask PushTask { get; set; }
    public string Otp { get; set; }
    public string Fido2Pin { get; set; }
    public bool Fido2PinRequired { get; set; }
    public ErrorMessage ExtraErrorMessage { get; set; }

    /// <summary>
    /// Cancels a pending push so its result is dropped.
    /// </summary>
    public Task StopTaskAsync()
    {
        if (PushTask != null)
        {
            PushTask.Canceled = true;
            PushTask = null;
        }

        return Task.CompletedTask;
    }

    public override string ToString() => "Message: " + Message;

    public override string Type => "otp";
}
