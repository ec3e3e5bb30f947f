namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// One OTP answer sent to the controller: a typed code, a push request or a FIDO2 result.
/// </summary>
public class OtpRequestInformation
{
    public OtpRequestInformation(RemedyProperties remedyProperties, string otp, string state, int timeout,
        bool isPush = false, bool isFido2 = false, bool sendPassword = false)
    {
        RemedyProperties = remedyProperties;
        Otp = otp;
        State = state;
        Timeout = timeout;
        Push = isPush;
        FIDO2 = isFido2;
        SendPassword = sendPassword;
    }

    public RemedyProperties RemedyProperties { get; }
    public string Otp { get; set; }
    public string State { get; }
    public int Timeout { get; }
    public bool Push { get; }
    public bool FIDO2 { get; }
    public bool SendPassword { get; }

    /// <summary>
    /// Leaves out the code itself.
    /// </summary>
    public override string ToString() =>
        $"RemedyProperties: {RemedyProperties}, State: {State}, Timeout: {Timeout}, Push: {Push}, FIDO2: {FIDO2}, SendPassword: {SendPassword}";
}
