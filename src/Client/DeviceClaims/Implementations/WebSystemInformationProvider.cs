/*
 * Supplies system information for a browser-based client. The machine name comes from the local
 * environment, while locale, OS name, device id and browser details arrive later through
 * SetWebInformation. Until that call, locale and OS name are null and the OS family is empty.
 * Network, admin and firewall queries report nothing. Log paths are two fixed subfolders of the
 * given log directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.DeviceClaims.Implementations;

public class WebSystemInformationProvider : ISystemInformationProvider
{
    private string _logDirectory;
    private string _locale;
    private string _osName;

    private BrowserInformation _browser;

    public WebSystemInformationProvider(string logDirectory)
    {
        _logDirectory = logDirectory;
        DeviceInfo = new DeviceInfo { MachineName = Environment.MachineName, Platform = "web" };
    }

    public DeviceInfo DeviceInfo { get; }

    /// <summary>
    /// Built anew on each read from the latest web information; device type is null while no
    /// browser details are set.
    /// </summary>
    public Os OsInformation
    {
        get
        {
            var osFamily = ParseFamily(_osName);
            return new Os(_osName, osFamily, "unknown", _browser?.DeviceType, "unknown", DeviceInfo.MachineName);
        }
    }

    public ComparableList GetMacAddresses() => new ComparableList();

    public ComparableList GetFilteredMacAddresses() => GetMacAddresses();

    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() => Array.Empty<NetworkInterface>();

    public IEnumerable<string> GetDnsSuffixes() => Array.Empty<string>();

    public string GetClientVersion() => ApplicationVersion.Current().Version;

    /// <summary>
    /// The browser claim is null before SetWebInformation or when null was passed for it.
    /// </summary>
    public ComparableDictionary GetCustomClaims() => new ComparableDictionary(new Dictionary<string, dynamic> { { "browser", _browser } });

    /// <summary>
    /// Matches the lowercased name in order, e.g. "Ubuntu Linux" gives "linux" and "Windows" gives
    /// "windows"; a name matching no case comes back lowercased, and null gives an empty string.
    /// </summary>
    private static string ParseFamily(string osName)
    {
        return osName?.ToLower() switch
        {
            null => "",
            var x when x.Contains("ubuntu") || x.Contains("fedora") || x.Contains("centos") => "linux",
            var x when x.Contains("macos") => "macOS",
            var x when x.Contains("windows") => "windows",
            var family => family
        };
    }

    public string GetLocale() => _locale;

    public bool IsAdmin() => false;

    public bool IsFirewallEnabled() => false;

    /// <summary>
    /// locale must not be null, since it is lowercased, and browser must be null or a
    /// BrowserInformation, or the cast throws InvalidCastException. DeviceId is written into the
    /// single DeviceInfo instance that the property always returns.
    /// </summary>
    public void SetWebInformation(string locale, string osName, string deviceId, object browser)
    {
        _locale = locale.ToLower();
        _osName = osName;
        DeviceInfo.DeviceId = deviceId;
        _browser = (BrowserInformation)browser;

        if (_browser != null)
        {
            Log.Info($"Browser: {_browser.Name} {_browser.Version}, " +
                     $"Web Engine: {_browser.Engine}, " +
                     $"TimeZone: {_browser.TimeZone}, " +
                     $"DeviceType: {_browser.DeviceType}, " +
                     $"CPUArch: {_browser.CpuArch}, " +
                     $"IsJavaEnabled: {_browser.IsJavaEnabled}, " +
                     $"ScreenResolution: {_browser.ScreenWidth}x{_browser.ScreenHeight}, " +
                     $"Nr. of Plugins: {_browser.Plugins?.Length}");
        }
    }

    /// <summary>
    /// Example: with the Unix-style log directory "/var/log/app" this yields
    /// ("/var/log/app/application", "application") and ("/var/log/app/driver", "driver").
    /// </summary>
    public IEnumerable<(string, string)> GetLogPaths()
    {
        return new[]
               {
                   (Path.Combine(_logDirectory, "application"), "application"),
                   (Path.Combine(_logDirectory, "driver"), "driver")
               };
    }
}
