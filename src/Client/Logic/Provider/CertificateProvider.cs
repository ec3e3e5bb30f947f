/*
 * Holds the CA and VPN client certificates for a controller connection and raises an update event
 * each time either one is assigned. CA certificates are looked up in storage by host, and when
 * storage is not mandatory they are fetched from the controller instead. A staged next CA
 * certificate is fetched and stored separately. The VPN certificate is reused from storage unless
 * a forced VPN update is set. Otherwise a fresh key pair is generated, its public key is signed by
 * the controller, and the assembled certificate is stored. The token provider must hold a claims
 * token before RetrieveVpnCertificate runs, because its distinguished name is read without a null
 * check.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types.RsaKey;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using CertificationForceUpdate = Shared.Client.Logic.Provider.Interfaces.CertificationForceUpdate;

namespace Shared.Client.Logic.Provider;

public class CertificateProvider : ICertificateProvider
{
    private readonly ISecureStorage _secureStorage;
    private readonly ITokenProvider _tokenProvider;
    private readonly ISslProvider _sslProvider;
    /// <summary>
    /// Backing fields. Assigning through the properties, not these fields, is what raises the
    /// update events.
    /// </summary>
    private string? _caCertificate;
    private string? _vpnCertificate;

    public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
    public event CaCertificateInfoUpdated OnCaCertificateUpdated;

    /// <inheritdoc />
    public string CaCertificate
    {
        // The null-forgiving operator only silences the compiler: this returns null until a CA
        // certificate has been retrieved or assigned.
        get => _caCertificate!;
        set
        {
            _caCertificate = value;
            // Fires on every assignment, including null or an unchanged value.
            OnCaCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Setting VpnCert makes RetrieveVpnCertificate ignore a stored certificate. It is reset to
    /// NoUpdate only after a signing succeeds, so a failed attempt leaves the force in place for
    /// the next call.
    /// </summary>
    public CertificationForceUpdate CertificationForceUpdate { get; set; }

    public string? VpnCertificate
    {
        get => _vpnCertificate;
        // Only this class assigns the certificate. Clearing it to null in CleanLoginTokens also
        // raises the event.
        private set
        {
            _vpnCertificate = value;
            OnVpnCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Supplies a default SslProvider for key generation and certificate assembly.
    /// </summary>
    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
        : this(secureStorage, tokenProvider, new SslProvider()) { }

    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
    {
        _secureStorage = secureStorage;
        _tokenProvider = tokenProvider;
        _sslProvider   = sslProvider;
    }

    /// <summary>
    /// Returns null when the certificate came from storage and returns the fetched text when it
    /// came from the controller, so callers can tell a freshly fetched certificate apart. The
    /// lookup uses the storage argument, not the injected _secureStorage.
    /// </summary>
    public string? RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher,
                                         ISecureStorage storage, bool throwIfNotStoredInSystem)
    {
        // Keyed by host alone, so controller URLs that differ only in scheme, port or path share
        // one entry.
        var caCertificate = storage.FetchCaCertificate(controllerUrl.Url.Host, throwIfNotStoredInSystem);
        if (!string.IsNullOrEmpty(caCertificate))
        {
            Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
            CaCertificate = caCertificate;
            return null;
        }

        // When the flag demands a stored certificate, a missing one aborts instead of falling back
        // to the controller.
        if (throwIfNotStoredInSystem)
        {
            Log.Warn($"No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
            throw new CertificateInvalidException(false);
        }
        else
        {
            Log.Info($"No CA certificate found in storage. Retrieving from controller.");
            // The fetched certificate is kept in memory only; nothing is written to storage here.
            CaCertificate = fetcher.GetCaCertificate(controllerUrl);
            return CaCertificate;
        }
    }

    /// <summary>
    /// Stores the controller's next CA certificate under the host. A 404 means none is staged and
    /// is swallowed, while any other exception propagates to the caller.
    /// </summary>
    public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
    {
        try
        {
            Log.Info($"Checking next CA certificate.");
            var nextCaCertificate = fetcher.GetNextCaCertificate();
            Log.Info($"Received a next CA certificate. Storing it.");
            _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCaCertificate);
        }
        catch (HttpNotFoundException)
        {
            Log.Info($"No next CA certificate in the system.");
            // 404 - There is no next CA Certificate on the controller.
        }
    }

    public void CleanLoginTokens()
    {
        // Only the in-memory certificate is cleared. The stored copy remains, so the next
        // RetrieveVpnCertificate reuses it unless a forced update is set.
        VpnCertificate = null;
    }

    /// <summary>
    /// With no SPA key the config is returned empty. Otherwise its name falls back to the site Id
    /// when no key name is given.
    /// </summary>
    public SpaConfig GetSpa(EntitlementToken entitlementToken)
    {
        var spaConfig = new SpaConfig();
        if (entitlementToken.SiteInfo.SpaKey != null)
        {
            spaConfig.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
            spaConfig.Key = entitlementToken.SiteInfo.SpaKey;
        }

        return spaConfig;
    }

    /// <summary>
    /// Returns true when VpnCertificate holds a stored or newly signed certificate, and false when
    /// the controller's signing returned null. Reads go through the storage argument, writes
    /// through the injected _secureStorage.
    /// </summary>
    public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName)
    {
        var distinguishedName = _tokenProvider.ClaimsToken!.Info.DistinguishedName;
        var serializedPrivateKeyFromSecureStorage = storage.FetchClientCertificate(storageName);

        // Example: a stored value with NoUpdate is reused as is. The same stored value with
        // VpnCert set is skipped, and a new key pair is generated.
        if (!string.IsNullOrEmpty(serializedPrivateKeyFromSecureStorage) && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
        {
            VpnCertificate = serializedPrivateKeyFromSecureStorage;
            Log.Info($"VPN certificate found in secure storage for '{distinguishedName}'.");
            return true;
        }

        // The message depends on the in-memory certificate, not on whether storage held one.
        Log.Info(VpnCertificate is null
                     ? $"No VPN certificate found in secure storage for '{distinguishedName}'. Generating a new key pair."
                     : $"VPN certificate needs to be updated for '{distinguishedName}'. Generating a new key pair.");
        var keyPair = _sslProvider.GenerateKeyPair();

        Log.Info($"A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");

        if (!SignVpnCertificate(keyPair.PublicKey, out var vpnCertificate, fetcher))
        {
            Log.Error($"VPN certificate signing for '{distinguishedName}' has failed.");
            // On failure the property goes back to whatever storage returned, which may be null,
            // and the force flag stays set.
            VpnCertificate = serializedPrivateKeyFromSecureStorage;
            return false;
        }

        Log.Info($"New VPN certificate for '{distinguishedName}' is retrieved from controller.");
        Log.Debug(vpnCertificate);
        CertificationForceUpdate = CertificationForceUpdate.NoUpdate;

        Log.Info($"VPN certificate retrieved for {distinguishedName}.");
        // The generated key pair and the signed certificate are combined into a single string.
        // That string is both published through the property and saved under storageName.
        VpnCertificate = _sslProvider.CreateCertificate(keyPair, vpnCertificate);
        _secureStorage.StoreClientCertificate(storageName, VpnCertificate);
        return true;
    }
    /// <summary>
    /// Success means only that the response is non-null; an empty string still counts as signed.
    /// </summary>
    private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate, IVpnCertificateFetcher fetcher)
    {
        vpnCertificate = fetcher.SignVpnCertificate(rsaPublicKey);
        return vpnCertificate is not null;
    }

    /// <summary>
    /// Does nothing without a claims token. The storage name is derived from the controller URL and
    /// the token's distinguished name.
    /// </summary>
    public void RemoveClientCertificate(ControllerUrl controllerUrl)
    {
        if (_tokenProvider.ClaimsToken == null)
        {
            return;
        }

        var certificateName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, _tokenProvider.ClaimsToken.Info.DistinguishedName);
        _secureStorage.RemoveClientCertificate(certificateName);
    }
}
