/*
 * Keeps one SiteChannel per connected site of a signed-in session and drives them all from the
 * session tick. Messages and errors from the VPN driver arrive through its events and are routed
 * by site id to that site's channel. Work that channels queue through Queue and QueueConsumable
 * runs later inside SynchronizeSitesAsync, so token validity, user actions and re-sign-ins change
 * only on the tick. Every access to _channels takes its lock, while channels are processed from a
 * copied list outside it. The class also lists the sites for the UI, counts connected sites and
 * raises OnAllSitesUnavailableAsync during a long outage of every site.
 */
using System.Collections.Concurrent;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// Per-site runtime of a signed-in session: one control channel per connected site, the tokens
/// sent over it and the sites' reachability.
/// </summary>
public class SitesLogic : IAsyncDisposable
{
    /// <summary>
    /// The control channel version the client speaks to gateways.
    /// </summary>
    public const int ControlChannelApiVersion = 1;

    /// <summary>
    /// How long every site may be down before a collective failover is asked for.
    /// </summary>
    public const int AllSitesDownSeconds = 60;

    private readonly IVpnDriver _vpnDriver;
    private readonly ITokenProvider _tokenProvider;
    private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private readonly DeviceClaimsHandler _deviceClaimsHandler;
    private readonly LogPackageHandler _logPackageHandler;
    private readonly ControllerApi _controllerApi;
    /// <summary>
    /// Keyed by site id and guarded by lock(_channels), because the driver event handlers look
    /// channels up here while the tick adds and removes them.
    /// </summary>
    private readonly Dictionary<string, SiteChannel> _channels = new();
    /// <summary>
    /// Work queued by the channels, drained in order on the next SynchronizeSitesAsync. A
    /// ConcurrentQueue lets channels enqueue while the tick dequeues.
    /// </summary>
    private readonly ConcurrentQueue<Func<ITokenProvider, Task>> _work = new();
    /// <summary>
    /// The last site report, replaced only when SynchronizeSitesAsync is told it changed.
    /// </summary>
    private Types.Sites _sites = new();
    /// <summary>
    /// Start of the current stretch in which no site is connected. It is null while any site is
    /// connected or no site is reported.
    /// </summary>
    private Time? _allSitesDownSince;

    public LogicStatus Status
    {
        get
        {
            lock (_channels)
            {
                // Working while any channel has not yet signed in. With no channels at all the
                // status is Idle.
                return _channels.Values.Any(channel => !channel.LoggedIn) ? LogicStatus.Working : LogicStatus.Idle;
            }
        }
    }

    /// <summary>
    /// Awaited from CheckAllSitesDownAsync once per AllSitesDownSeconds while every site stays
    /// unavailable.
    /// </summary>
    public event Func<Task<bool>> OnAllSitesUnavailableAsync;

    /// <summary>
    /// The apps a site's gateway offers, as its "app-update" lists them.
    /// </summary>
    public event Action<string, AppsContract> OnAppsUpdated;

    public SitesLogic(IVpnDriver vpnDriver, ITokenProvider tokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic,
        DeviceClaimsHandler deviceClaimsHandler, LogPackageHandler logPackageHandler, ControllerApi controllerApi)
    {
        _vpnDriver = vpnDriver;
        _tokenProvider = tokenProvider;
        _userActionLifeCycleLogic = userActionLifeCycleLogic;
        _deviceClaimsHandler = deviceClaimsHandler;
        _logPackageHandler = logPackageHandler;
        _controllerApi = controllerApi;
        // These subscriptions are removed again in DisposeAsync; otherwise the driver and the
        // claims handler would keep calling into a disposed instance.
        _vpnDriver.OnControlChannelMessageReceived += HandleControlChannelMessage;
        _vpnDriver.OnControlChannelErrorReceived += HandleControlChannelError;
        _deviceClaimsHandler.DeviceClaimsUpdated += HandleDeviceClaimsUpdated;
    }

    /// <summary>
    /// A channel for each connected site, none for the others; then what the gateways sent is
    /// handled, the channels sign in or send new tokens, and a long outage of every site asks for
    /// a collective failover.
    /// </summary>
    public async Task SynchronizeSitesAsync(Types.Sites sites, bool changed, Time currentTime)
    {
        if (changed)
        {
            // When changed is false, the sites argument is ignored and the previous report stays.
            // A null report passed as changed counts as no sites.
            _sites = sites ?? new Types.Sites();
        }

        // Null statuses count as no sites, which closes every channel below.
        var statuses = _sites.Statuses ?? new Dictionary<string, SiteStatus>();
        lock (_channels)
        {
            // Iterates a copy because channels are removed during the loop. A channel is closed
            // when its connection is lost, its site is no longer reported, or the site is not
            // Connected. A lost channel of a still-connected site is opened fresh by the next loop
            // in the same tick.
            foreach (var (siteId, channel) in _channels.ToList())
            {
                if (channel.Lost || !statuses.TryGetValue(siteId, out var status) || status.SiteState != SiteState.Connected)
                {
                    channel.Dispose();
                    _channels.Remove(siteId);
                }
            }

            foreach (var (siteId, status) in statuses.Where(s => s.Value.SiteState == SiteState.Connected))
            {
                if (!_channels.ContainsKey(siteId))
                {
                    Log.Debug($"Opening the control channel of site '{siteId}'.");
                    _channels[siteId] = new SiteChannel(this, _vpnDriver, siteId, status.Gateway, ControlChannelApiVersion);
                }
            }
        }

        // Queued work runs before the channels are processed, so a session removal that clears
        // LoggedIn leads to a new sign-in in this same tick. A failing item is logged and does not
        // stop the rest.
        while (_work.TryDequeue(out var work))
        {
            try
            {
                await work(_tokenProvider).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error($"Handling a gateway message failed: {e.Message}");
            }
        }

        // Channels() returns a copy, so Process runs outside the lock, and a failing channel is
        // logged without stopping the others.
        foreach (var channel in Channels())
        {
            try
            {
                channel.Process(currentTime, _tokenProvider, _deviceClaimsHandler);
            }
            catch (Exception e)
            {
                Log.Error($"Control channel of site '{channel.SiteId}' failed: {e.Message}");
            }
        }

        await CheckAllSitesDownAsync(statuses, currentTime).ConfigureAwait(false);
    }

    public void ResetAllSitesDownTimeStamp()
    {
        _allSitesDownSince = null;
    }

    public SessionLogic.ConnectedSitesStatus GetConnectedSites()
    {
        var statuses = _sites.Statuses ?? new Dictionary<string, SiteStatus>();
        var connected = statuses.Values.Count(status => status.SiteState == SiteState.Connected);
        if (connected == 0)
        {
            return SessionLogic.ConnectedSitesStatus.None;
        }

        // Example: three reported sites with two Connected gives Partially, and three of three
        // gives All. No reported sites gives None, because the count is zero.
        return connected == statuses.Count ? SessionLogic.ConnectedSitesStatus.All : SessionLogic.ConnectedSitesStatus.Partially;
    }

    /// <summary>
    /// The sites the driver reports, as the UI lists them: a site that is down is unreachable.
    /// </summary>
    public List<Shared.Client.Vpn.Site> GetSites()
    {
        var statuses = _sites.Statuses ?? new Dictionary<string, SiteStatus>();
        // Ordered by site id for a stable order. A site that is neither Connected nor Disconnected
        // appears as neither connected nor unreachable, and every site is marked as tunnel
        // traffic.
        return statuses.OrderBy(s => s.Key).Select(s => new Shared.Client.Vpn.Site(new Types.SiteInfo { SiteId = s.Key, GatewayName = s.Value.Gateway })
        {
            Connected = s.Value.SiteState == SiteState.Connected,
            Unreachable = s.Value.SiteState == SiteState.Disconnected,
            TrafficMode = TrafficMode.Tunnel
        }).ToList();
    }

    /// <summary>
    /// The fallback sites' gateways are told which sites cannot be reached.
    /// </summary>
    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        // Only signed-in channels of the fallback sites get the list. Entries of fallbackSites are
        // compared with the channels' site ids.
        foreach (var channel in Channels().Where(channel => channel.LoggedIn && fallbackSites.Contains(channel.SiteId)))
        {
            channel.SendUnreachableSites(unreachableSites);
        }
    }

    public ValueTask DisposeAsync()
    {
        _vpnDriver.OnControlChannelMessageReceived -= HandleControlChannelMessage;
        _vpnDriver.OnControlChannelErrorReceived -= HandleControlChannelError;
        _deviceClaimsHandler.DeviceClaimsUpdated -= HandleDeviceClaimsUpdated;
        lock (_channels)
        {
            foreach (var channel in _channels.Values)
            {
                channel.Dispose();
            }

            _channels.Clear();
        }

        // The work is synchronous; the ValueTask only meets IAsyncDisposable.
        return ValueTask.CompletedTask;
    }

    internal EntitlementToken GetEntitlementToken(string siteId)
    {
        // An entitlement token belongs to a site when its SiteInfo name equals the site id. The
        // result is null with no authorization data or no match, and SiteChannel.Process then does
        // nothing for that site.
        return _tokenProvider.AuthorizationData?.Tokens.FirstOrDefault(token => token.SiteInfo?.Name == siteId);
    }

    internal void Queue(Action<ITokenProvider> work)
    {
        // Wraps synchronous work in the async shape of the queue. An exception thrown by the work
        // is caught by the drain loop's try block.
        _work.Enqueue(tokens =>
        {
            work(tokens);
            return Task.CompletedTask;
        });
    }

    internal Task QueueConsumable(IConsumable consumable)
    {
        // The consumable reaches the user-action logic only on the next tick; the returned task
        // completes at once, before that.
        _work.Enqueue(_ => _userActionLifeCycleLogic.ConsumeAsync(consumable));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The gateway names a token by its id: the claims token, or one of the entitlement tokens.
    /// </summary>
    internal void SetValidity(ITokenProvider tokens, string tokenId, TokenValidity validity)
    {
        // The claims token is checked first. Example: an id matching the claims token sets its
        // validity, and an id matching any entitlement token sets the one validity shared by all
        // entitlement tokens. Any other id only logs a warning.
        if (tokens.ClaimsToken?.Info?.TokenId == tokenId)
        {
            tokens.ClaimsTokenValidity = validity;
        }
        else if (tokens.AuthorizationData?.Tokens.Any(token => token.TokenInfo?.TokenId == tokenId) == true)
        {
            tokens.EntitlementTokensValidity = validity;
        }
        else
        {
            Log.Warn($"A gateway named token '{tokenId}', which this session does not hold.");
        }
    }

    internal void DisconnectGateway(SiteChannel channel)
    {
        _vpnDriver.GatewayDisconnected(new List<DisconnectedGateway> { new(channel.SiteId, channel.Gateway) });
    }

    internal void RaiseAppsUpdated(string siteId, AppsContract apps)
    {
        OnAppsUpdated?.Invoke(siteId, apps);
    }

    /// <summary>
    /// A gateway asked for the logs: the package is saved and uploaded to the controller.
    /// </summary>
    internal async Task SendLogsAsync(string id, string hostname)
    {
        // The upload needs the zip path, so saving finishes first. SiteChannel blocks on this
        // whole task, so its send-logs handler returns only after the upload ends or fails.
        var zipPath = await _logPackageHandler.SaveLogsAsync().ConfigureAwait(false);
        await _controllerApi.UploadLogsAsync(id, hostname, zipPath).ConfigureAwait(false);
        Log.Info($"Logs uploaded for '{hostname}'.");
    }

    private List<SiteChannel> Channels()
    {
        // A copy taken under the lock, so callers can iterate while the dictionary changes.
        lock (_channels) return _channels.Values.ToList();
    }

    private async Task CheckAllSitesDownAsync(Dictionary<string, SiteStatus> statuses, Time currentTime)
    {
        // No reported sites also resets the start, so an empty report never counts as an outage.
        if (statuses.Count == 0 || statuses.Values.Any(status => status.SiteState == SiteState.Connected))
        {
            _allSitesDownSince = null;
            return;
        }

        // Example: the first all-down tick at 100 records 100. At 160 the difference reaches 60,
        // the event fires and the start moves to 160, so the event repeats every 60 seconds while
        // the outage lasts.
        _allSitesDownSince ??= currentTime;
        if (currentTime - _allSitesDownSince.Value >= AllSitesDownSeconds)
        {
            Log.Warn("Every site has been unavailable for a while.");
            _allSitesDownSince = currentTime;
            await AsyncEvent.InvokeAsync(OnAllSitesUnavailableAsync).ConfigureAwait(false);
        }
    }

    private void HandleControlChannelMessage(string siteId, object message)
    {
        SiteChannel channel;
        // Only the lookup holds the lock; Receive runs after the lock is released.
        lock (_channels) _channels.TryGetValue(siteId, out channel);
        if (channel == null)
        {
            // Covers a site that is not yet Connected or whose channel was already closed and
            // removed.
            Log.Debug($"Dropping a control channel message of site '{siteId}', which has no channel.");
            return;
        }

        channel.Receive(message);
    }

    private void HandleControlChannelError(string siteId)
    {
        SiteChannel channel;
        lock (_channels) _channels.TryGetValue(siteId, out channel);
        // The channel stays in the dictionary; SynchronizeSitesAsync removes it once it reports
        // Lost or its site is no longer Connected.
        channel?.Close();
    }

    private void HandleDeviceClaimsUpdated(DeviceClaimsToken deviceClaimsToken)
    {
        // Each channel only sets a flag; its next Process sends the new device claims in a token
        // update, or in the sign-in if it is not signed in.
        foreach (var channel in Channels())
        {
            channel.DeviceClaimsChanged();
        }
    }
}
