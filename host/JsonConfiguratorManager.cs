using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Host;

/// <summary>
/// What configurator.json in the settings folder holds: the headless service's configuration as
/// the configurator channel sets it (the authentication certificate itself is kept beside it as
/// configurator-certificate.p12). Like secure-storage.json it is plain JSON that only the
/// service's user should read.
/// </summary>
public class ConfiguratorData
{
    public string ControllerUrl { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string AuthenticationCertificateName { get; set; }
    public string AuthenticationCertificatePassword { get; set; }
    public string PreferredAuthenticationCertificateName { get; set; }
    public bool UseLocalComputerCertificateStore { get; set; }
}

/// <summary>
/// The configurator manager over configurator.json in the settings folder; every write is saved
/// at once, and ReloadConfiguration reads the file again (after an edit by hand).
/// </summary>
public class JsonConfiguratorManager : IConfiguratorManager
{
    public const string FileName = "configurator.json";
    public const string CertificateFileName = "configurator-certificate.p12";
    private readonly string _path;
    private readonly string _certificatePath;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly object _lock = new();
    private ConfiguratorData _data;

    public JsonConfiguratorManager(string settingsFolder, ISettingsManager settingsManager, ISecureStorage secureStorage)
    {
        Directory.CreateDirectory(settingsFolder);
        _path = Path.Combine(settingsFolder, FileName);
        _certificatePath = Path.Combine(settingsFolder, CertificateFileName);
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        ReloadConfiguration();
    }

    private T Read<T>(Func<ConfiguratorData, T> read)
    {
        lock (_lock) { return read(_data); }
    }

    private void Write(Action<ConfiguratorData> change)
    {
        lock (_lock)
        {
            change(_data);
            var temp = _path + ".tmp";
            File.WriteAllText(temp, Serializer.ToJson(_data, Serializer.IndentedJson));
            File.Move(temp, _path, true);
        }
    }

    /// <summary>
    /// A file that cannot be read throws FormatException and the configuration in use stays.
    /// </summary>
    public void ReloadConfiguration()
    {
        var data = File.Exists(_path) ? Serializer.ToObject<ConfiguratorData>(File.ReadAllText(_path)) : null;
        lock (_lock) { _data = data ?? new ConfiguratorData(); }
    }

    public Uri ControllerUrl
    {
        get => Read(d => d.ControllerUrl is { } url ? new Uri(url) : null);
        set => Write(d => d.ControllerUrl = value?.ToString());
    }

    public string PreferredAuthenticationCertificateName
    {
        get => Read(d => d.PreferredAuthenticationCertificateName);
        set => Write(d => d.PreferredAuthenticationCertificateName = value);
    }

    public bool UseLocalComputerCertificateStore
    {
        get => Read(d => d.UseLocalComputerCertificateStore);
        set => Write(d => d.UseLocalComputerCertificateStore = value);
    }

    public void RemoveControllerUrl() => Write(d => d.ControllerUrl = null);

    public void RemoveProfilesControlledByAdminCollectives() => _settingsManager.ProfilesControlledByAdminCollectives = new List<string>();

    public void RemoveCredentials() => Write(d => (d.Username, d.Password) = (null, null));

    /// <summary>
    /// The stored CA certificate of the host is emptied, so the next sign-in fetches it again.
    /// </summary>
    public void RemoveCaCert(string hostname) => _secureStorage.StoreCaCertificate(hostname, null);

    public void RemoveAuthenticationCertificateName()
    {
        Write(d => (d.AuthenticationCertificateName, d.AuthenticationCertificatePassword) = (null, null));
        File.Delete(_certificatePath);
    }

    public void StoreCredentials(Credentials credentials) =>
        Write(d => (d.Username, d.Password) = (credentials.Username, Convert.ToBase64String(credentials.SecurePassword?.ToArray() ?? Array.Empty<byte>())));

    /// <summary>
    /// The PKCS#12 file must open with the password and hold a private key; a copy is kept beside
    /// the configuration. Returns the certificate's name (its subject's common name).
    /// </summary>
    public string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword)
    {
        var bytes = File.ReadAllBytes(authenticationCertificatePath);
        using var certificate = X509CertificateLoader.LoadPkcs12(bytes, authenticationCertificatePassword);
        if (!certificate.HasPrivateKey)
        {
            throw new CryptographicException($"'{authenticationCertificatePath}' holds no private key.");
        }

        var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
        File.WriteAllBytes(_certificatePath, bytes);
        Write(d => (d.AuthenticationCertificateName, d.AuthenticationCertificatePassword) = (name, authenticationCertificatePassword));
        return name;
    }

    public Credentials GetCredentials() =>
        Read(d => d.Username == null ? null : new Credentials(d.Username, new SecureBytes(Convert.FromBase64String(d.Password ?? ""))));

    /// <summary>
    /// The configured certificate as the certificate sign-in finds it (Id the SHA-256 of its file),
    /// its password held as the PIN; null when none is configured.
    /// </summary>
    public SecureCertificate GetAuthenticationCert()
    {
        var (name, password) = Read(d => (d.AuthenticationCertificateName, d.AuthenticationCertificatePassword));
        if (name == null || !File.Exists(_certificatePath))
        {
            return null;
        }

        var certificate = new SecureCertificate
        {
            Id = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(_certificatePath))).ToLowerInvariant(),
            Name = name,
            FilePath = _certificatePath
        };
        certificate.StoreCertificatePin((password ?? string.Empty).ToSecureString());
        return certificate;
    }
}
