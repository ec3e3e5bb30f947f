/*
 * Excludes adapters whose lowercased description contains any listed fragment or the own-adapter
 * marker.
 */
namespace Shared.DeviceNetwork;

public class WindowsAdapterFilter: IAdapterFilter
{
    private static readonly List<string> ExclusionList =
    [
        "tap adapter",
        "wintun",
        "teredo",
        "umbrella",
        "wi-fi direct",
        "hyper-v virtual",
        "microsoft ip-https",
        "virtual adapter",
        "virtual ethernet adapter",
        "virtualbox",
        "tap-windows adapter",
        "anyconnect",
        "virtual miniport adapter",
        "vpn adapter",
        "zscaler",
        "loopback"
    ];

    public bool Exclude(string adapterName)
    {
        // The checks match substrings anywhere in the name, so these entries must stay lowercase
        // to match the lowercased descriptions.
        return ExclusionList.Any(adapterName.Contains) || IsOwnAdapter(adapterName);
    }

    public bool IsOwnAdapter(string adapterName)
    {
        return adapterName.Contains("evsatix");
    }
}
