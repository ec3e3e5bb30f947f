using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

public delegate void VpnCertificateInfoUpdated();

public delegate void CaCertificateInfoUpdated();

/// <summary>
/// Which certificate has to be fetched again at the next chance.
/// </summary>
public enum CertificationForceUpdate
{
    NoUpdate,
    VpnCert,
    NextCaCert
}

/// <summary>
/// Holds the controller's CA certificate and the client's VPN certificate of a session.
/// </summary>
public interface ICertificateProvider
{
    event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
    event CaCertificateInfoUpdated OnCaCertificateUpdated;

    string CaCertificate { get; set; }

    CertificationForceUpdate CertificationForceUpdate { get; set; }

    string? VpnCertificate { get; }

    string? RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher,
        ISecureStorage storage, bool throwIfNotStoredInSystem);

    void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher);

    void CleanLoginTokens();

    SpaConfig GetSpa(EntitlementToken entitlementToken);

    bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName);

    void RemoveClientCertificate(ControllerUrl controllerUrl);
}

/// <summary>
/// Fetches the controller's current and next CA certificate (base64 DER).
/// </summary>
public interface ICaCertificateFetcher
{
    string GetCaCertificate(ControllerUrl controllerUrl);

    string GetNextCaCertificate();
}

/// <summary>
/// Has the controller sign the public key of a new VPN certificate.
/// </summary>
public interface IVpnCertificateFetcher
{
    string SignVpnCertificate(string rsaPublicKey);
}

/// <summary>
/// Makes the key pair of a VPN certificate and joins it with the signed certificate.
/// </summary>
public interface ISslProvider
{
    Shared.Client.Types.RsaKey.RsaKeyPair GenerateKeyPair();

    /// <summary>
    /// Returns the base64 PKCS#12 of the signed certificate with the pair's private key.
    /// </summary>
    string CreateCertificate(Shared.Client.Types.RsaKey.RsaKeyPair keyPair, string signedCertificate);
}
