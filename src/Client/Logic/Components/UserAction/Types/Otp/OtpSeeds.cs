using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// What an OTP initialization returned: the kind of second factor and the data to show for it.
/// </summary>
public interface IOtpSeed
{
    /// <summary>
    /// Fills the on-boarding action with what the user needs for this kind of second factor.
    /// </summary>
    void DefaultActionData(OnBoardingOtpAction action);

    /// <summary>
    /// Prepares a remedy OTP action for this kind of second factor.
    /// </summary>
    Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler);
}

/// <summary>
/// A new authenticator secret, with its barcode and otpauth link.
/// </summary>
public class SecretOtp(string secret, string barcode, string otpAuthUrl, string inputType) : IOtpSeed
{
    public string Secret { get; } = secret;
    public string Barcode { get; } = barcode;
    public string OtpAuthUrl { get; } = otpAuthUrl;
    public string InputType { get; } = inputType;

    public void DefaultActionData(OnBoardingOtpAction action)
    {
        action.Secret = Secret;
        action.Barcode = Barcode;
        action.OtpAuthUrl = OtpAuthUrl;
        action.InputType = InputType;
    }

    public Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler)
    {
        return Task.CompletedTask;
    }
}

/// <summary>
/// A second factor for which the controller may wait Timeout seconds.
/// </summary>
public abstract class OtpSeedWithTimeout(int timeout) : IOtpSeed
{
    public int Timeout { get; } = timeout;

    public abstract void DefaultActionData(OnBoardingOtpAction action);

    public abstract Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler);
}

/// <summary>
/// A RADIUS challenge: the server's message and the state to send back with the answer.
/// </summary>
public class RadiusChallenge(string responseMessage, string state, int timeout, string inputType)
    : OtpSeedWithTimeout(timeout)
{
    public string ResponseMessage { get; } = responseMessage;
    public string State { get; } = state;
    public string InputType { get; } = inputType;

    private const string RadiusMessagePlaceholder = "%RADIUS_MESSAGE%";

    /// <summary>
    /// Puts the challenge message of the seed in place of the %RADIUS_MESSAGE% placeholder.
    /// </summary>
    public static string ReplaceRadiusMessagePlaceholder(string originalMessage, IOtpSeed seed)
    {
        return originalMessage?.Replace(RadiusMessagePlaceholder, (seed as RadiusChallenge)?.ResponseMessage ?? string.Empty);
    }

    public override void DefaultActionData(OnBoardingOtpAction action)
    {
        action.InputType = InputType;
    }

    public override Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler)
    {
        action.RadiusState = State;
        action.Timeout = Timeout;
        return Task.CompletedTask;
    }
}

/// <summary>
/// A push to the user's device; with SendPassword the password is sent in place of a code.
/// </summary>
public class PushOtp(bool sendPassword, int timeout) : OtpSeedWithTimeout(timeout)
{
    public bool SendPassword { get; } = sendPassword;

    public override void DefaultActionData(OnBoardingOtpAction action)
    {
        action.Push = true;
    }

    public override Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler)
    {
        action.IsPush = true;
        action.Timeout = Timeout;
        action.SendPassword = SendPassword;
        handler.StartOtpTask(action);
        return Task.CompletedTask;
    }
}

/// <summary>
/// A FIDO2 challenge, for a registration or for an assertion.
/// </summary>
public class FIDO2Otp(string challenge, bool isRegistrationFlow) : IOtpSeed
{
    public string Challenge { get; } = challenge;
    public bool IsRegistrationFlow { get; } = isRegistrationFlow;

    public void DefaultActionData(OnBoardingOtpAction action)
    {
        action.FIDO2 = true;
    }

    public Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler)
    {
        action.IsFido2 = true;
        handler.StartFido2OtpTask(action, this);
        return Task.CompletedTask;
    }
}

/// <summary>
/// The seed is already initialized: the user only types the code.
/// </summary>
public class NoSeed(string inputType) : IOtpSeed
{
    public string InputType { get; } = inputType;

    public void DefaultActionData(OnBoardingOtpAction action)
    {
        action.InputType = InputType;
    }

    public Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler)
    {
        return Task.CompletedTask;
    }
}
