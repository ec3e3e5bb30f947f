/*
 * Polls the device network on a timer and raises events from what it finds. Once the timer has run
 * out, ProcessAsync builds a sorted, comma-joined list of the unicast addresses of adapters that
 * are up and compares it with the last list. It then checks whether any filtered DNS suffix
 * matches the suffix in the authorization data. Initialize should run first: it stores the first
 * address list and subscribes to network changes, which call ResetTimeout. The fields _trusted and
 * _suspendedByPolicy carry state between ticks, so each change of trust acts once.
 */
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>
/// Watches the device network for a signed-in session. A change of the device's addresses raises
/// OnIpAddressChange. The trusted-network policy: when an adapter's DNS suffix becomes the
/// controller's TrustedNetworkCheckDnsSuffix the session is suspended, and when it no longer is,
/// a session this policy suspended is resumed.
/// </summary>
public class DeviceNetworkLogic : IDeviceNetworkLogic
{
    /// <summary>
    /// Seconds between two looks at the network when nothing signalled a change.
    /// </summary>
    public const int CheckIntervalSeconds = 10;

    private readonly SiteStatusProvider _siteStatusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly RetryTimer _checkTimer = new(CheckIntervalSeconds, RetryTimer.Behavior.Inactive);
    private NetworkChangeSubscription _subscription;
    private string _addresses;
    /// <summary>
    /// Null until the first check, so the first tick always records the trust state.
    /// </summary>
    private bool? _trusted;
    /// <summary>
    /// Set only when this class suspends the session, so leaving the trusted network resumes only a
    /// suspension that this class made.
    /// </summary>
    private bool _suspendedByPolicy;

    public event Func<Task> OnSuspendAsync;
    public event Action OnResume;
    public event Action OnIpAddressChange;

    public DeviceNetworkLogic(SiteStatusProvider siteStatusProvider, ITokenProvider tokenProvider,
        ISystemInformationProvider systemInformationProvider)
    {
        _siteStatusProvider = siteStatusProvider;
        _tokenProvider = tokenProvider;
        _systemInformationProvider = systemInformationProvider;
    }

    public void Initialize()
    {
        _addresses = ReadAddresses();
        _subscription = new NetworkChangeSubscription(ResetTimeout);
    }

    public async Task ProcessAsync(Time currentTime)
    {
        if (!_checkTimer.HasTimedOut(currentTime))
        {
            return;
        }

        _checkTimer.RestartTimer(currentTime);

        var addresses = ReadAddresses();
        // With no stored list yet, the first reading raises no change event.
        if (_addresses != null && addresses != _addresses)
        {
            Log.Info($"Device addresses changed to '{addresses}'.");
            OnIpAddressChange?.Invoke();
        }

        _addresses = addresses;

        var suffix = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
        var trusted = !string.IsNullOrEmpty(suffix) &&
                      _systemInformationProvider.GetFilteredDnsSuffixes().Any(s => string.Equals(s, suffix, StringComparison.OrdinalIgnoreCase));
        // Trust is unchanged, so nothing is done: staying on the trusted network for many ticks
        // suspends only once.
        if (trusted == _trusted)
        {
            return;
        }

        _trusted = trusted;
        // A session that is already suspended is not marked here, so leaving the network will not
        // resume it.
        if (trusted && !_siteStatusProvider.Suspended)
        {
            Log.Info($"On the trusted network '{suffix}': suspending.");
            _suspendedByPolicy = true;
            await AsyncEvent.InvokeAsync(OnSuspendAsync).ConfigureAwait(false);
        }
        else if (!trusted && _suspendedByPolicy)
        {
            Log.Info("Left the trusted network: resuming.");
            _suspendedByPolicy = false;
            // The session may have been resumed already, so OnResume fires only while it is still
            // suspended.
            if (_siteStatusProvider.Suspended)
            {
                OnResume?.Invoke();
            }
        }
    }

    /// <summary>
    /// The next tick looks at the network again at once.
    /// </summary>
    public void ResetTimeout()
    {
        _checkTimer.Reset();
    }

    public void Dispose()
    {
        _subscription?.Dispose();
    }

    private string ReadAddresses()
    {
        try
        {
            return string.Join(",", _systemInformationProvider.GetFilteredNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Select(address => address.Address.ToString())
                .Order());
        }
        catch (Exception e) when (e is NetworkInformationException or IOException or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            Log.Warn($"Reading the network interfaces failed: {e.Message}");
            // The last known list is kept on a failed read, so the failure is not taken for an
            // address change.
            return _addresses;
        }
    }
}
