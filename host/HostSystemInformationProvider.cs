using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.DeviceNetwork;
using System.Net.NetworkInformation;

namespace Shared.Host;

/// <summary>
/// The Linux provider, except that what a UI reports through setSystemInformation (locale, OS
/// name, device id, browser) is kept in settings.json and reported back, across restarts.
/// </summary>
public class HostSystemInformationProvider : LinuxSystemInformationProvider, ISystemInformationProvider
{
    private readonly JsonSettingsManager _settings;
    private readonly DefaultNetworkInformationProvider _network = new(new DefaultAdapterFilter());

    public HostSystemInformationProvider(JsonSettingsManager settings, string logDirectory = null) : base(settings, logDirectory)
    {
        _settings = settings;
    }

    /// <summary>
    /// The device's own adapters and DNS suffixes, for the session's network watch.
    /// </summary>
    public new IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() => _network.GetFilteredNetworkInterfaces();

    public new IEnumerable<string> GetDnsSuffixes() => _network.GetDnsSuffixes();

    public new string GetLocale() => _settings.Data.SystemLocale ?? base.GetLocale();

    public new DeviceInfo DeviceInfo
    {
        get
        {
            var info = base.DeviceInfo;
            // The device keeps one id (the controller ties on-boarding to it): made once, then kept.
            if (_settings.Data.DeviceId == null)
            {
                _settings.Update(d => d.DeviceId ??= info.DeviceId);
            }
            info.DeviceId = _settings.Data.DeviceId;
            return info;
        }
    }

    public void SetWebInformation(string locale, string osName, string deviceId, object browser)
    {
        Log.Info($"Keeping the system information of the UI: locale '{locale}', OS '{osName}'.");
        _settings.Update(d =>
        {
            d.SystemLocale = locale;
            d.OsName = osName;
            d.DeviceId = deviceId;
            d.Browser = browser as BrowserInformation;
        });
    }
}
