using System;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// What a remedy is for: the claim it adds, the identity provider it needs and the name shown.
/// </summary>
public class RemedyProperties
{
    public RemedyProperties()
    {
    }

    public RemedyProperties(string claimSuffix, Guid providerId, string displayName)
    {
        ClaimSuffix = claimSuffix;
        ProviderId = providerId;
        DisplayName = displayName;
    }

    /// <summary>
    /// For a provider id that arrives as text.
    /// </summary>
    public RemedyProperties(string claimSuffix, string providerId, string displayName)
        : this(claimSuffix, new Guid(providerId), displayName)
    {
    }

    public string ClaimSuffix { get; set; }
    public Guid ProviderId { get; set; }
    public string DisplayName { get; set; }

    public override string ToString() => $"ClaimSuffix: {ClaimSuffix}, ProviderId: {ProviderId}, DisplayName: {DisplayName}";
}

/// <summary>
/// How a consumable's prompt is shown.
/// </summary>
public class ConsumableProperties
{
    public bool ShowFullscreen { get; set; }
    public string DisplayName { get; set; }
    public bool Dismissible { get; set; }
}

/// <summary>
/// The answer to an enter-password remedy: a password, signed certificate data, a SAML token or
/// an OIDC id token.
/// </summary>
public class EnterPasswordInfo
{
    private EnterPasswordInfo(RemedyProperties remedyProperties)
    {
        RemedyProperties = remedyProperties;
    }

    public RemedyProperties RemedyProperties { get; }
    public string Password { get; private init; }
    public SignedData SignedData { get; private init; }
    public string SamlToken { get; private init; }
    public string IdToken { get; private init; }

    public static EnterPasswordInfo Credentials(RemedyProperties remedyProperties, string password) =>
        new(remedyProperties) { Password = password };

    public static EnterPasswordInfo Certificate(RemedyProperties remedyProperties, SignedData signedData) =>
        new(remedyProperties) { SignedData = signedData };

    public static EnterPasswordInfo Saml(RemedyProperties remedyProperties, string samlToken) =>
        new(remedyProperties) { SamlToken = samlToken };

    public static EnterPasswordInfo Oidc(RemedyProperties remedyProperties, string idToken) =>
        new(remedyProperties) { IdToken = idToken };

    /// <summary>
    /// Names what the answer carries, never its value.
    /// </summary>
    public override string ToString()
    {
        var kind = Password != null ? "password" : SignedData != null ? "signed data" : SamlToken != null ? "SAML token" : IdToken != null ? "OIDC id token" : "nothing";
        return $"RemedyProperties: {RemedyProperties}, carries {kind}";
    }
}
