using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;

namespace Shared.Host;

/// <summary>
/// The null provider, except that what a UI reports through setSystemInformation (locale, OS
/// name, device id, browser) is kept in settings.json and reported back, across restarts.
/// </summary>
public class HostSystemInformationProvider : NullSystemInformationProvider, ISystemInformationProvider
{
    private readonly JsonSettingsManager _settings;

    public HostSystemInformationProvider(JsonSettingsManager settings)
    {
        _settings = settings;
    }

    public new string GetLocale() => _settings.Data.Locale ?? base.GetLocale();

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
            d.Locale = locale;
            d.OsName = osName;
            d.DeviceId = deviceId;
            d.Browser = browser as BrowserInformation;
        });
    }
}
