/*
 * Excludes the filter's own "tun" adapters as well as names starting with "docker" or "br-".
 */
namespace Shared.DeviceNetwork;

public class LinuxAdapterFilter : IAdapterFilter
{
    public bool Exclude(string adapterName)
    {
        return IsOwnAdapter(adapterName)
               || adapterName.StartsWith("docker")
               || adapterName.StartsWith("br-");
    }

    public bool IsOwnAdapter(string adapterName)
    {
        return adapterName.StartsWith("tun");
    }
}
