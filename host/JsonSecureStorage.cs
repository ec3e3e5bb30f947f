using System.Security.Cryptography;
using System.Text;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Utility.Json;

namespace Shared.Host;

/// <summary>
/// What secure-storage.json in the settings folder holds, one map per kind of secret.
/// This host keeps them as plain JSON (a file only its user should read); a platform build would
/// use its key store.
/// </summary>
public class SecureStorageData
{
    public Dictionary<string, string[]> Credentials { get; set; } = new();
    public Dictionary<string, string> OidcRefreshTokens { get; set; } = new();
    public Dictionary<string, string> OnBoardingCookies { get; set; } = new();
    public Dictionary<string, string> CaCertificates { get; set; } = new();
    public Dictionary<string, string> NextCaCertificates { get; set; } = new();
    public Dictionary<string, string> ClientCertificates { get; set; } = new();
    public Dictionary<string, string> Profiles { get; set; } = new();
    public Dictionary<string, string> ProfileConfigurations { get; set; } = new();
}

/// <summary>
/// The secure storage over secure-storage.json in the settings folder; every write is saved at
/// once.
/// </summary>
public class JsonSecureStorage : ISecureStorage
{
    public const string FileName = "secure-storage.json";
    public const string CertificatesFolder = "certificates";
    private readonly string _path;
    protected readonly object Lock = new();
    protected SecureStorageData Data;

    public JsonSecureStorage(string settingsFolder)
    {
        Directory.CreateDirectory(settingsFolder);
        _path = Path.Combine(settingsFolder, FileName);
        Data = File.Exists(_path) ? Serializer.ToObject<SecureStorageData>(File.ReadAllText(_path)) ?? new SecureStorageData() : new SecureStorageData();
    }

    /// <summary>
    /// A storage without a file of its own; a subclass keeps the content elsewhere (Save).
    /// </summary>
    protected JsonSecureStorage()
    {
        Data = new SecureStorageData();
    }

    public event Action OnReload;

    private T Read<T>(Func<SecureStorageData, T> read)
    {
        lock (Lock) { return read(Data); }
    }

    private void Write(Action<SecureStorageData> change)
    {
        lock (Lock)
        {
            change(Data);
            Save();
        }
    }

    /// <summary>
    /// Keeps the content after a change (called under Lock): here, secure-storage.json.
    /// </summary>
    protected virtual void Save()
    {
        var temp = _path + ".tmp";
        File.WriteAllText(temp, Serializer.ToJson(Data, Serializer.IndentedJson));
        File.Move(temp, _path, true);
    }

    private static string Find(Dictionary<string, string> map, string key) => key != null && map.TryGetValue(key, out var value) ? value : null;

    public void StoreCredentials(Credentials credentials, string profileId) =>
        Write(d => d.Credentials[profileId] = new[] { credentials.Username, Convert.ToBase64String(credentials.SecurePassword?.ToArray() ?? Array.Empty<byte>()) });

    public Credentials FetchCredentials(string profileId) =>
        Read(d => profileId != null && d.Credentials.TryGetValue(profileId, out var c) ? new Credentials(c[0], new SecureBytes(Convert.FromBase64String(c[1]))) : null);

    public void RemoveCredentials(string profileId) => Write(d => d.Credentials.Remove(profileId));

    public string FetchOidcRefreshToken(string id) => Read(d => Find(d.OidcRefreshTokens, id));
    public void StoreOidcRefreshToken(string id, string data) => Write(d => d.OidcRefreshTokens[id] = data);
    public void RemoveOidcRefreshToken(string id) => Write(d => d.OidcRefreshTokens.Remove(id ?? ""));

    public void StoreOnBoardingCookie(string key, string value) => Write(d => d.OnBoardingCookies[key] = value);
    public string FetchOnBoardingCookie(string key) => Read(d => Find(d.OnBoardingCookies, key));

    public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate) => Write(d => d.CaCertificates[hostname] = base64EncodedCaCertificate);

    /// <summary>
    /// This host has no system certificate store to look in, so useSystemStore changes nothing.
    /// </summary>
    public string FetchCaCertificate(string hostname, bool useSystemStore) => Read(d => Find(d.CaCertificates, hostname));

    public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate) => Write(d => d.NextCaCertificates[hostname] = base64EncodedCaCertificate);
    public string FetchNextCaCertificate(string hostname) => Read(d => Find(d.NextCaCertificates, hostname));

    /// <summary>
    /// The pending certificate becomes the host's CA certificate, and the on-boarding cookies kept
    /// under the old CA's prefix move to the new one's.
    /// </summary>
    public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix) => Write(d =>
    {
        if (d.NextCaCertificates.Remove(hostname, out var next))
        {
            d.CaCertificates[hostname] = next;
        }
        foreach (var key in d.OnBoardingCookies.Keys.Where(k => !string.IsNullOrEmpty(previousOnBoardingPrefix) && k.StartsWith(previousOnBoardingPrefix, StringComparison.Ordinal)).ToList())
        {
            d.OnBoardingCookies.Remove(key, out var cookie);
            d.OnBoardingCookies[nextOnBoardingPrefix + key[previousOnBoardingPrefix.Length..]] = cookie;
        }
    });

    public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12) => Write(d => d.ClientCertificates[distinguishedName] = base64EncodedPkcs12);
    public string FetchClientCertificate(string distinguishedName) => Read(d => Find(d.ClientCertificates, distinguishedName));
    public void RemoveClientCertificate(string distinguishedName) => Write(d => d.ClientCertificates.Remove(distinguishedName));

    /// <summary>
    /// The user's certificates are the PKCS#12 files (*.p12, *.pfx) in the settings folder's
    /// "certificates" folder; a file's password is the certificate's PIN. Name is the file name,
    /// Id the SHA-256 of the file.
    /// </summary>
    public List<SecureCertificate> FetchAuthenticationCertificates()
    {
        var folder = Path.Combine(Path.GetDirectoryName(_path)!, CertificatesFolder);
        if (!Directory.Exists(folder))
        {
            return new List<SecureCertificate>();
        }

        return Directory.EnumerateFiles(folder)
            .Where(file => file.EndsWith(".p12", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase))
            .OrderBy(file => file, StringComparer.Ordinal)
            .Select(file => new SecureCertificate
            {
                Id = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant(),
                Name = Path.GetFileNameWithoutExtension(file),
                FilePath = file
            })
            .ToList();
    }

    public List<string> FetchProfileIds() => Read(d => d.Profiles.Keys.ToList());
    public void StoreProfile(string id, string data) => Write(d => d.Profiles[id] = data);
    public string LoadProfile(string id) => Read(d => Find(d.Profiles, id));
    public void RemoveProfile(string id) => Write(d => d.Profiles.Remove(id));

    public void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data) => Write(d => d.ProfileConfigurations[configuringCollectiveIdentifier] = data);

    public IEnumerable<(string profileId, string config)> GetAndDeleteProfileConfigurations()
    {
        List<(string, string)> configurations = null;
        Write(d =>
        {
            configurations = d.ProfileConfigurations.Select(kv => (kv.Key, kv.Value)).ToList();
            d.ProfileConfigurations.Clear();
        });
        return configurations;
    }

    /// <summary>
    /// OnReload is for a storage that another party reloads (a web UI's blob); this file is only
    /// written here, so it is never raised.
    /// </summary>
    public void Wipe() => Write(d => Data = new SecureStorageData());
}
