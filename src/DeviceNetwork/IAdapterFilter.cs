namespace Shared.DeviceNetwork;

/// <summary>
/// Decides per adapter, by its lowercased description, whether it is left out and whether it is
/// the client's own.
/// </summary>
public interface IAdapterFilter
{
    bool Exclude(string adapterName);
    bool IsOwnAdapter(string adapterName);
}
