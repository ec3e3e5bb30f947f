using System;
using System.Security;
using System.Text;
using System.Text.Json.Serialization;
using Shared.Cryptography;
using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// A username and password of the credentials identity provider.
/// </summary>
public class Credentials
{
    public Credentials(string username, SecureBytes password)
    {
        Username = username;
        SecurePassword = password;
    }

    public Credentials(string username, string password)
        : this(username, new SecureBytes(Encoding.UTF8.GetBytes(password ?? string.Empty)))
    {
    }

    public string Username { get; }

    public SecureBytes SecurePassword { get; }

    /// <summary>
    /// The password as plain text, for the request body.
    /// </summary>
    public string Password => SecurePassword == null ? null : Encoding.UTF8.GetString(SecurePassword.ToArray());

    public bool IsNullOrEmpty()
    {
        return string.IsNullOrEmpty(Username) || SecurePassword == null || SecurePassword.Length == 0;
    }
}

/// <summary>
/// What a certificate is for.
/// </summary>
public enum SecureCertificatePurpose
{
    SmartCardReader
}

/// <summary>
/// A user certificate in the platform's store or on a smart card, and its cached PIN.
/// </summary>
public class SecureCertificate
{
    private SecureString _pin;

    /// <summary>
    /// The certificate's thumbprint.
    /// </summary>
    public string Id { get; set; }

    public string Name { get; set; }

    public SecureCertificatePurpose Purpose { get; set; }

    /// <summary>
    /// The PKCS#12 file the secure storage found the certificate in; its password is the PIN.
    /// </summary>
    [JsonIgnore]
    public string FilePath { get; set; }

    /// <summary>
    /// The PIN kept in memory for this certificate, or null.
    /// </summary>
    public SecureString FetchCertificatePin()
    {
        return _pin?.Copy();
    }

    public void StoreCertificatePin(SecureString pin)
    {
        _pin?.Dispose();
        _pin = pin?.Copy();
    }

    public void RemoveCertificatePin()
    {
        _pin?.Dispose();
        _pin = null;
    }
}

/// <summary>
/// The OIDC refresh token kept in secure storage, with the username it belongs to.
/// </summary>
public class OidcRefreshToken
{
    [JsonPropertyName("username")]
    public string Username { get; set; }

    [JsonPropertyName("refreshToken")]
    public string RefreshToken { get; set; }

    /// <summary>
    /// Null for no stored token; a FormatException for a badly formatted one.
    /// </summary>
    public static OidcRefreshToken? CreateFromJson(string? json)
    {
        return json == null ? null : Serializer.ToObject<OidcRefreshToken>(json);
    }
}
