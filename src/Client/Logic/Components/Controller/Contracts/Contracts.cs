using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Profile settings sent by the controller with the authorization: whether the administrator
/// controls the profiles of the collective, whether they are applied at once, and the profiles.
/// </summary>
public class ProfileSettingsContract
{
    [JsonPropertyName("controlledByAdmin")]
    public bool ControlledByAdmin { get; set; }

    [JsonPropertyName("force")]
    public bool Force { get; set; }

    [JsonPropertyName("profiles")]
    public List<ProfileContract> Profiles { get; set; }

    public override string ToString()
    {
        return $"ControlledByAdmin: {ControlledByAdmin}, Force: {Force}, Profiles: {Profiles?.Count ?? 0}";
    }
}

/// <summary>
/// A profile as the controller describes it in the profile settings.
/// </summary>
public class ProfileContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("controllerUrl")]
    public string ControllerUrl { get; set; }

    [JsonPropertyName("spaName")]
    public string SpaName { get; set; }

    [JsonPropertyName("spaKey")]
    public string SpaKey { get; set; }

    [JsonPropertyName("identityProviderName")]
    public string IdentityProviderName { get; set; }

    [JsonPropertyName("caFingerprint")]
    public string CaFingerprint { get; set; }

    [JsonPropertyName("grouping")]
    public ProfileGrouping Grouping { get; set; }
}

/// <summary>
/// Warning that the user's password expires soon.
/// </summary>
public class PasswordWarningContract
{
    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("expires")]
    public DateTime Expires { get; set; }
}

/// <summary>
/// Reply of an OTP initialization. Type picks the seed: "Secret", "RadiusChallenge", "Push",
/// "Fido2"; anything else means the seed is already initialized.
/// </summary>
public class OtpInitializationResponseContract
{
    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("secret")]
    public string Secret { get; set; }

    [JsonPropertyName("barcode")]
    public string Barcode { get; set; }

    [JsonPropertyName("otpAuthUrl")]
    public string OtpAuthUrl { get; set; }

    [JsonPropertyName("inputType")]
    public string InputType { get; set; }

    [JsonPropertyName("responseMessage")]
    public string ResponseMessage { get; set; }

    [JsonPropertyName("state")]
    public string State { get; set; }

    [JsonPropertyName("timeout")]
    public int Timeout { get; set; }

    [JsonPropertyName("sendPassword")]
    public bool SendPassword { get; set; }

    [JsonPropertyName("challenge")]
    public string Challenge { get; set; }

    [JsonPropertyName("isRegistrationFlow")]
    public bool IsRegistrationFlow { get; set; }
}

/// <summary>
/// A rule of the certificate identity provider that orders the user's certificates: those whose
/// name contains Subject come first, the lowest Priority first.
/// </summary>
public class CertificatePrioritiesContract
{
    [JsonPropertyName("subject")]
    public string Subject { get; set; }

    [JsonPropertyName("priority")]
    public int Priority { get; set; }
}

/// <summary>
/// Data signed with the user's certificate, sent to prove possession of its private key: the
/// certificate (base64 DER), the text signed and the signature (base64, SHA-256).
/// </summary>
public class SignedData
{
    [JsonPropertyName("certificate")]
    public string Certificate { get; set; }

    [JsonPropertyName("data")]
    public string Data { get; set; }

    [JsonPropertyName("signature")]
    public string Signature { get; set; }
}
