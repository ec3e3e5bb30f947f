/*
 * Returns fixed system information. It reports no admin rights, version "1.0", locale "en_us" and
 * a single custom claim. It lists no MAC addresses, network interfaces or DNS suffixes, and
 * reports the firewall as off.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations;

public class NullSystemInformationProvider : ISystemInformationProvider
{
    public Os OsInformation
    {
        get
        {
            // OS name and family both come from PlatformInformation.PrintOs; the machine name
            // comes from DeviceInfo, where it is null.
            var os = PlatformInformation.PrintOs();
            return new Os(os, os, "x", "desktop", "x64", DeviceInfo.MachineName);
        }
    }

    /// <summary>
    /// Each read builds a new DeviceInfo with a fresh random GUID, so DeviceId differs between
    /// calls.
    /// </summary>
    public DeviceInfo DeviceInfo => new DeviceInfo { DeviceId = Guid.NewGuid().ToString(), MachineName = null, Platform = "all" };

    public bool IsAdmin() => false;

    public string GetClientVersion() => "1.0";

    public string GetLocale() => "en_us";

    public ComparableDictionary GetCustomClaims() => new ComparableDictionary(new Dictionary<string, dynamic> { { "custom", "custom1" } });

    public ComparableList GetMacAddresses() => new ComparableList();

    public ComparableList GetFilteredMacAddresses() => GetMacAddresses();
    
    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() => Array.Empty<NetworkInterface>();
    
    public IEnumerable<string> GetDnsSuffixes() => Array.Empty<string>();

    public bool IsFirewallEnabled() => false;
}
