using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.DeviceNetwork;
using Shared.Utility.Version;

namespace Shared.Client.DeviceClaims.Implementations;

/// <summary>
/// Reports the Linux machine the client runs on: /etc/os-release, the user and its groups, the
/// adapters (through DefaultNetworkInformationProvider with LinuxAdapterFilter) and the managed
/// app config entries as custom claims.
/// </summary>
public class LinuxSystemInformationProvider : ISystemInformationProvider
{
    private static readonly string[] AdminGroups = ["sudo", "wheel", "admin"];
    private readonly ISettingsManager _settingsManager;
    private readonly INetworkInformationProvider _network = new DefaultNetworkInformationProvider(new LinuxAdapterFilter());
    private readonly DeviceInfo _deviceInfo;
    private readonly string _logDirectory;

    public LinuxSystemInformationProvider(ISettingsManager settingsManager = null, string logDirectory = null)
    {
        _settingsManager = settingsManager;
        _logDirectory = logDirectory;
        _deviceInfo = new DeviceInfo { DeviceId = ReadDeviceId(), MachineName = Environment.MachineName, Platform = "linux" };
    }

    /// <summary>
    /// The same id on every read and every run: a hash of /etc/machine-id (the raw id is not sent),
    /// or a random one for this run when the machine has none.
    /// </summary>
    private static string ReadDeviceId()
    {
        var machineId = ReadFile("/etc/machine-id")?.Trim();
        if (string.IsNullOrEmpty(machineId))
        {
            return Guid.NewGuid().ToString();
        }

        return new Guid(SHA256.HashData(Encoding.UTF8.GetBytes("device-id:" + machineId))[..16]).ToString();
    }

    private static string ReadFile(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public DeviceInfo DeviceInfo => _deviceInfo;

    public Os OsInformation
    {
        get
        {
            var release = (ReadFile("/etc/os-release") ?? "").Split('\n')
                .Select(line => line.Split('=', 2))
                .Where(pair => pair.Length == 2)
                .GroupBy(pair => pair[0].Trim())
                .ToDictionary(group => group.Key, group => group.First()[1].Trim().Trim('"'));
            var name = release.GetValueOrDefault("NAME") ?? RuntimeInformation.OSDescription;
            var version = release.GetValueOrDefault("VERSION_ID") ?? Environment.OSVersion.Version.ToString();
            return new Os(name, "linux", version, "desktop", RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(), Environment.MachineName);
        }
    }

    /// <summary>
    /// Root, or a member of a group that may use sudo.
    /// </summary>
    public bool IsAdmin()
    {
        if (Environment.IsPrivilegedProcess)
        {
            return true;
        }

        var user = Environment.UserName;
        return (ReadFile("/etc/group") ?? "").Split('\n')
            .Select(line => line.Split(':'))
            .Any(fields => fields.Length >= 4 && AdminGroups.Contains(fields[0]) && fields[3].Split(',').Contains(user));
    }

    /// <summary>
    /// Running as root (effective user 0).
    /// </summary>
    public bool IsElevated() => Environment.IsPrivilegedProcess;

    public string GetClientVersion() => ApplicationVersion.Current()?.Version;

    /// <summary>
    /// The UI culture, else LANG, in the claim's form: "en_us".
    /// </summary>
    public string GetLocale()
    {
        var name = CultureInfo.CurrentUICulture.Name;
        if (string.IsNullOrEmpty(name))
        {
            name = (Environment.GetEnvironmentVariable("LANG") ?? "").Split('.', '@')[0];
        }

        return string.IsNullOrEmpty(name) || name is "C" or "POSIX" ? "en_us" : name.Replace('-', '_').ToLowerInvariant();
    }

    /// <summary>
    /// ufw enabled in its configuration, or firewalld running.
    /// </summary>
    public bool IsFirewallEnabled()
    {
        var ufw = ReadFile("/etc/ufw/ufw.conf") ?? "";
        return ufw.Split('\n').Any(line => line.Trim() == "ENABLED=yes")
               || System.Diagnostics.Process.GetProcessesByName("firewalld").Length > 0;
    }

    /// <summary>
    /// A new dictionary on every call, since the claims collector adds to it.
    /// </summary>
    public ComparableDictionary GetCustomClaims() =>
        new(_settingsManager?.ManagedAppConfigDeviceClaims() ?? new Dictionary<string, object>());

    public ComparableList GetMacAddresses() => DeviceClaimCollector.GetMacAddresses();

    public ComparableList GetFilteredMacAddresses() => DeviceClaimCollector.GetMacAddresses(GetFilteredNetworkInterfaces);

    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() => _network.GetFilteredNetworkInterfaces();

    public IEnumerable<string> GetDnsSuffixes() => _network.GetDnsSuffixes();

    public string GetCurrentUser() => Environment.UserName;

    /// <summary>
    /// Seconds since the last key or pointer input on the X display named by DISPLAY, as the
    /// MIT-SCREEN-SAVER extension keeps it; 0 where no display can be opened or libXss is missing.
    /// </summary>
    public int SystemIdleTime
    {
        get
        {
            try
            {
                var display = XOpenDisplay(null);
                if (display == IntPtr.Zero)
                {
                    return 0;
                }

                var info = IntPtr.Zero;
                try
                {
                    info = XScreenSaverAllocInfo();
                    if (info == IntPtr.Zero || XScreenSaverQueryInfo(display, XDefaultRootWindow(display), info) == 0)
                    {
                        return 0;
                    }

                    return (int)(Marshal.PtrToStructure<XScreenSaverInfo>(info).Idle / 1000);
                }
                finally
                {
                    if (info != IntPtr.Zero)
                    {
                        XFree(info);
                    }
                    XCloseDisplay(display);
                }
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                return 0;
            }
        }
        set { }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XScreenSaverInfo
    {
        public nuint Window;
        public int State;
        public int Kind;
        public nuint TilOrSince;
        public nuint Idle;
        public nuint EventMask;
    }

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(string displayName);

    [DllImport("libX11.so.6")]
    private static extern nuint XDefaultRootWindow(IntPtr display);

    [DllImport("libX11.so.6")]
    private static extern int XFree(IntPtr data);

    [DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(IntPtr display);

    [DllImport("libXss.so.1")]
    private static extern IntPtr XScreenSaverAllocInfo();

    [DllImport("libXss.so.1")]
    private static extern int XScreenSaverQueryInfo(IntPtr display, nuint drawable, IntPtr info);

    /// <summary>
    /// The client's own log folder under the log directory, named as the web provider names it;
    /// none without a log directory.
    /// </summary>
    public IEnumerable<(string, string)> GetLogPaths() =>
        _logDirectory == null ? [] : [(Path.Combine(_logDirectory, "application"), "application")];
}
