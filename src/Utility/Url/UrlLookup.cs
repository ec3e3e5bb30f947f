using System.Net;
using System.Net.Sockets;

namespace Shared.Utility.Url;

public static class UrlLookup
{
    /// <summary>
    /// The addresses of the URI's host (an IP literal is its own address); null when the lookup fails.
    /// </summary>
    public static bool Lookup(Uri uri, out IPAddress[]? addresses)
    {
        try
        {
            addresses = IPAddress.TryParse(uri.Host, out var ip) ? [ip] : Dns.GetHostAddresses(uri.DnsSafeHost);
            return addresses.Length > 0;
        }
        catch (SocketException)
        {
            addresses = null;
            return false;
        }
    }
}
