using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// Body of an error answer of the controller.
/// </summary>
public class RestErrorContract
{
    [JsonPropertyName("message")]
    public string Message { get; set; }
}

/// <summary>
/// Body of a 401 answer to an authentication. FailureType "Login" means the first factor has
/// expired.
/// </summary>
public class AuthenticationErrorContract : RestErrorContract
{
    [JsonPropertyName("failureType")]
    public string FailureType { get; set; }
}

/// <summary>
/// Body of a 412 answer: the user has to on-board a second factor first.
/// </summary>
public class OnBoardingRestErrorContract : RestErrorContract
{
    [JsonPropertyName("otpRequired")]
    public bool OtpRequired { get; set; }

    [JsonPropertyName("otpMessage")]
    public string OtpMessage { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; }
}
