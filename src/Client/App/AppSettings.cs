/*
 * Holds the client's settings: mostly mutable flags and strings, plus the Setup passed in, an
 * UpdateClientData created per instance, and a multi-user flag fixed at construction.
 */
using System.ComponentModel.DataAnnotations;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Setup;
using Shared.Ssl;

namespace Shared.Client.App;

public class AppSettings
{
    public AppSettings(Setup setup)
    {
        // Queried once here through the native SslWrapper call; true only when it returns
        // ShimMumResult.OK.
        IsMultiUser = SslWrapper.shim_mum_enable() == SslWrapper.ShimMumResult.OK;
        Setup = setup;
        UpdateClientData = new UpdateClientData();
    }

    public bool AutoStart { get; set; }
    public bool AutoSaml { get; set; }
    public bool PinCaching { get; set; }
    public ClientType ClientType { get; init; }
    public bool IsMultiUser { get; }
    public string CryptoKey { get; set; }
    public bool NoIntroMessage { get; set; }
    public string BrowserHost { get; set; }
    public Setup Setup { get; }
    public UpdateClientData UpdateClientData { get; }

    public SwitchingProfileInformation LastProfileSwitch { get; set; }

    /// <summary>
    /// Includes only AutoStart and ClientType, so values such as CryptoKey stay out of the text.
    /// </summary>
    public override string ToString()
    {
        return $"AutoStart: {AutoStart}, ClientType: {ClientType}";
    }
}
