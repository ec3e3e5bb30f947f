using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Host;

/// <summary>
/// The OS proxy settings of this host, kept as os-proxy.json in the settings folder (the Lite
/// client reads them at start, points them to its PAC URL and restores them on sign-out). A
/// missing file means no proxy.
/// </summary>
public class FileProxyAutoConfig : IProxyAutoConfig
{
    private readonly string _path;

    public FileProxyAutoConfig(string folder)
    {
        _path = Path.Combine(folder, "os-proxy.json");
    }

    public OsProxyConfig GetOsProxyConfig()
    {
        lock (this)
        {
            return File.Exists(_path) ? Serializer.ToObject<OsProxyConfig>(File.ReadAllText(_path)) : new OsProxyConfig();
        }
    }

    public void SetOsProxyConfig(OsProxyConfig config)
    {
        lock (this)
        {
            File.WriteAllText(_path, Serializer.ToJson(config));
        }
    }
}
