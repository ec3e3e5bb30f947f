/*
 * Excludes no adapter and treats none as its own, whatever name it is given.
 */
namespace Shared.DeviceNetwork;

public class DefaultAdapterFilter: IAdapterFilter
{
    public bool Exclude(string adapterName)
    {
        return false;
    }

    public bool IsOwnAdapter(string adapterName)
    {
        return false;
    }
}
