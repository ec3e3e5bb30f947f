/*
 * Reads the machine's network interfaces and passes each lowercased adapter description to an
 * IAdapterFilter. General listing uses Exclude, while DNS suffix lookup drops only the filter's
 * own adapters and keeps interfaces that are up or in an unknown state and are not loopback.
 */
using System.Net.NetworkInformation;
using Shared.Debug;

namespace Shared.DeviceNetwork;


public class DefaultNetworkInformationProvider(IAdapterFilter adapterFilter) : INetworkInformationProvider
{
    private IAdapterFilter _adapterFilter = adapterFilter;
    
    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces()
    {
        // Each call queries the system again; the result is filtered lazily as it is enumerated.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => !_adapterFilter.Exclude(adapter.Description.ToLower()));
    }

    /// <summary>
    /// This is an iterator method, so nothing here, including the adapter count log, runs until the
    /// result is enumerated.
    /// </summary>
    public IEnumerable<string> GetDnsSuffixes()
    {
        var interfaces = NetworkInterface
            .GetAllNetworkInterfaces()
            .Where(adapter => !_adapterFilter.IsOwnAdapter(adapter.Description.ToLower()))
            .ToList();
        
        Log.Debug($"Found {interfaces.Count} adapters.");
        foreach (var adapt in interfaces.Where(adapt =>
                     (adapt.OperationalStatus is OperationalStatus.Up or OperationalStatus.Unknown)
                     && adapt.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            var adapterProperties = adapt.GetIPProperties();
            Log.Debug($"{adapt.Name}: {adapterProperties.DnsSuffix}");
            yield return adapterProperties.DnsSuffix;
        }
    }
}
