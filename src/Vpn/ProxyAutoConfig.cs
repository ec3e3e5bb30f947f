using Shared.Debug;

namespace Shared.Vpn
{
    /// <summary>
    /// The HTTP proxy part of the operating system's proxy settings.
    /// </summary>
    public class HttpProxyConfig
    {
        public bool IsEnabled { get; set; }
        public string Server { get; set; } = string.Empty;
        public int Port { get; set; }
    }

    /// <summary>
    /// The operating system's proxy settings: the PAC URL, the HTTP proxy and the bypass list.
    /// </summary>
    public class OsProxyConfig
    {
        public string AutoConfigUrl { get; set; } = string.Empty;
        public bool IsAutoConfigUrlEnabled { get; set; }
        public HttpProxyConfig HttpProxy { get; set; } = new();
        public int TotalProxies { get; set; }
        public string ProxyOverride { get; set; } = string.Empty;

        /// <summary>
        /// The PAC script the settings point to; empty when no PAC URL is in use.
        /// </summary>
        public string GetProxyAutoConfigScript()
        {
            if (!IsAutoConfigUrlEnabled || string.IsNullOrEmpty(AutoConfigUrl))
            {
                return string.Empty;
            }

            // The script is read from the URL (http, https or file); one that cannot be read
            // counts as no script.
            try
            {
                var uri = new Uri(AutoConfigUrl);
                if (uri.IsFile)
                {
                    return File.ReadAllText(uri.LocalPath);
                }

                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                return http.GetStringAsync(uri).GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is UriFormatException or IOException or HttpRequestException or TaskCanceledException or UnauthorizedAccessException)
            {
                Log.Warn($"Proxy auto config script '{AutoConfigUrl}' could not be read: {e.Message}");
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Reads and writes the operating system's proxy settings.
    /// </summary>
    public interface IProxyAutoConfig
    {
        OsProxyConfig GetOsProxyConfig();
        void SetOsProxyConfig(OsProxyConfig config);
    }

    /// <summary>
    /// For platforms without OS proxy settings: reports empty settings and ignores writes.
    /// </summary>
    public class NullProxyAutoConfig : IProxyAutoConfig
    {
        public OsProxyConfig GetOsProxyConfig()
        {
            return new OsProxyConfig();
        }

        public void SetOsProxyConfig(OsProxyConfig config)
        {
        }
    }
}
