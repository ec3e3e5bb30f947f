using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Holds the site config the session wants deployed and the site status the VPN driver reports.
/// While suspended the wanted config is empty.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider, IDisposable
{
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly object _lock = new();
    private SiteConfig _siteConfig = new(new List<Site>());
    private Sites _sites = new();
    private bool _sitesChanged;

    public SiteStatusProvider(ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
        _certificateProvider.OnVpnCertificateUpdated += UpdateSiteConfig;
        _certificateProvider.OnCaCertificateUpdated += UpdateSiteConfig;
    }

    private bool _suspended;

    /// <summary>
    /// Suspending takes every site out of the wanted config at once; resuming puts them back.
    /// </summary>
    public bool Suspended
    {
        get => _suspended;
        set
        {
            _suspended = value;
            UpdateSiteConfig();
        }
    }

    /// <summary>
    /// The config the VPN driver should have; rebuilt from the tokens and certificates.
    /// </summary>
    public SiteConfig SiteConfig
    {
        get
        {
            lock (_lock) return _siteConfig;
        }
    }

    /// <summary>
    /// One site per entitlement token, with the VPN certificate, the CA and the proxy auto-config
    /// of the authorization. Suspended, or with no authorization yet, the config has no site.
    /// </summary>
    public void UpdateSiteConfig()
    {
        var authorization = _tokenProvider.AuthorizationData;
        var sites = Suspended || authorization == null
            ? new List<Site>()
            : authorization.Tokens.Select(token => SiteParser.CreateSite(token, WithMode(_certificateProvider.GetSpa(token)))).ToList();
        var siteConfig = new SiteConfig(sites)
        {
            VpnCertificate = _certificateProvider.VpnCertificate,
            CaCertificate = _certificateProvider.CaCertificate,
            ProxyAutoConfigUrl = authorization?.ProxyAutoConfigUrl,
            ProxyAutoConfigUrlPersist = authorization?.ProxyAutoConfigPersist ?? false
        };
        Log.Debug($"Site config '{siteConfig}'.");
        lock (_lock) _siteConfig = siteConfig;
    }

    /// <summary>
    /// Stores what the driver reports; it arrives on the driver link's threads.
    /// </summary>
    public void SetSiteStatus(Sites sites, string ip4, string ip6)
    {
        lock (_lock)
        {
            _sites = sites;
            _sitesChanged = true;
        }
    }

    /// <summary>
    /// The last reported sites, and whether they changed since the last call.
    /// </summary>
    public bool GetSitesOnChange(out Sites sites)
    {
        lock (_lock)
        {
            sites = _sites;
            var changed = _sitesChanged;
            _sitesChanged = false;
            return changed;
        }
    }

    public void Dispose()
    {
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
        _certificateProvider.OnVpnCertificateUpdated -= UpdateSiteConfig;
        _certificateProvider.OnCaCertificateUpdated -= UpdateSiteConfig;
    }

    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        UpdateSiteConfig();
        return Task.CompletedTask;
    }

    private static SpaConfigWithMode WithMode(SpaConfig spaConfig) => new() { Name = spaConfig.Name, Key = spaConfig.Key };
}
