/*
 * Keeps only adapters whose names start with "en"; IsOwnAdapter is checked on its own.
 */
namespace Shared.DeviceNetwork;

public class MacOSAdapterFilter : IAdapterFilter
{
    public bool Exclude(string adapterName)
    {
        return !adapterName.StartsWith("en");
    }

    public bool IsOwnAdapter(string adapterName)
    {
        return adapterName.StartsWith("utun");
    }
}
