using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Makes VPN certificate key pairs with the platform's cryptography. The public key goes to the
/// controller as a PEM "PUBLIC KEY" (SubjectPublicKeyInfo); the private key stays here as PKCS#8
/// PEM and is joined with the signed certificate into a PKCS#12.
/// </summary>
public class SslProvider : ISslProvider
{
    public RsaKeyPair GenerateKeyPair()
    {
        using var rsa = RSA.Create(2048);
        return new RsaKeyPair(rsa.ExportSubjectPublicKeyInfoPem(), rsa.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>
    /// The signed certificate (PEM or base64 DER) with the key pair's private key, as a base64
    /// PKCS#12 without a password.
    /// </summary>
    public string CreateCertificate(RsaKeyPair keyPair, string signedCertificate)
    {
        using var certificate = signedCertificate.Contains("-----BEGIN")
            ? X509Certificate2.CreateFromPem(signedCertificate)
            : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signedCertificate));
        using var rsa = RSA.Create();
        rsa.ImportFromPem(keyPair.PrivateKey);
        using var withKey = certificate.CopyWithPrivateKey(rsa);
        return Convert.ToBase64String(withKey.Export(X509ContentType.Pkcs12));
    }
}
