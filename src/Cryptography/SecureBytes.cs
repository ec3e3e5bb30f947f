using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography;

/// <summary>
/// Secret bytes (a password) that are zeroed when disposed.
/// </summary>
public class SecureBytes(byte[] bytes) : IDisposable
{
    private readonly byte[] _bytes = bytes;

    public static SecureBytes Empty => new([]);

    public int Length => _bytes.Length;

    public SecureBytes Clone() => new((byte[])_bytes.Clone());

    /// <summary>
    /// A copy of the bytes, for a storage that keeps them.
    /// </summary>
    public byte[] ToArray() => (byte[])_bytes.Clone();

    public void Dispose() => CryptographicOperations.ZeroMemory(_bytes);
}

public static class CertificateExtensions
{
    /// <summary>
    /// The lower-case hex SHA-256 of a certificate's DER, the certificate given as PEM or base64 DER.
    /// </summary>
    public static string GetSha256ThumbprintLower(this string certificate)
    {
        using var x509 = certificate.Contains("-----BEGIN")
            ? X509Certificate2.CreateFromPem(certificate)
            : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate));
        return Convert.ToHexStringLower(SHA256.HashData(x509.RawData));
    }
}
