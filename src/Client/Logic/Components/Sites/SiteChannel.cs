using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// The control channel of one connected site: signs in to the site's gateway with the session's
/// tokens, sends them again when they change, and receives what the gateway sends. What arrives
/// is queued to SitesLogic, which handles it on the session tick; only send-logs is answered at
/// once, since the gateway waits for its outcome.
/// </summary>
internal class SiteChannel : IControlChannelRemedyEvents, IDisposable
{
    private readonly SitesLogic _owner;
    private readonly ControlChannelMessageHandler _handler;
    private readonly ControlChannelClient _client;
    private readonly RetryTimer _retryTimer = new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive);
    private IControlChannelRequestHandler _request;
    private string _sentClaimsToken;
    private string _sentEntitlementToken;
    private bool _deviceClaimsChanged;

    public SiteChannel(SitesLogic owner, IVpnDriver vpnDriver, string siteId, string gateway, int apiVersion)
    {
        _owner = owner;
        SiteId = siteId;
        Gateway = gateway;
        _handler = new ControlChannelMessageHandler(vpnDriver, siteId);
        var rpc = new JsonRpc(_handler, new ControlChannelClientRpcService(this));
        rpc.StartListening();
        _client = new ControlChannelClient(rpc, apiVersion, $"ControlChannel {siteId}");
    }

    public string SiteId { get; }
    public string Gateway { get; }
    public bool LoggedIn { get; private set; }
    public bool Lost => _client.Connection == Connection.Disconnected;

    public void Receive(object message) => _handler.Enqueue(message);

    public void Close() => _handler.Complete();

    public void DeviceClaimsChanged() => _deviceClaimsChanged = true;

    public void SendUnreachableSites(List<string> siteIds) => _client.BeginSendUnreachableSites(siteIds);

    /// <summary>
    /// One tick: take the outcome of the last request, then sign in or send changed tokens.
    /// </summary>
    public void Process(Time currentTime, ITokenProvider tokenProvider, DeviceClaimsHandler deviceClaimsHandler)
    {
        if (_request != null)
        {
            if (!_request.IsCompleted)
            {
                return;
            }

            var request = _request;
            _request = null;
            if (request.Succeeded)
            {
                LoggedIn = true;
                _retryTimer.Reset();
            }
            else
            {
                HandleFailure(request.Error, tokenProvider);
                _retryTimer.RestartTimer(currentTime);
            }
        }

        var claimsToken = tokenProvider.ClaimsToken;
        var entitlementToken = _owner.GetEntitlementToken(SiteId);
        if (claimsToken == null || entitlementToken == null || !_retryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        if (!LoggedIn)
        {
            _deviceClaimsChanged = false;
            _request = _client.BeginLogin(claimsToken, deviceClaimsHandler.DeviceClaimsToken, entitlementToken);
        }
        else if (claimsToken.Token != _sentClaimsToken || entitlementToken.Raw != _sentEntitlementToken || _deviceClaimsChanged)
        {
            _request = _client.BeginUpdateTokens(claimsToken.Token != _sentClaimsToken ? claimsToken : null,
                _deviceClaimsChanged ? deviceClaimsHandler.DeviceClaimsToken : null,
                entitlementToken.Raw != _sentEntitlementToken ? entitlementToken : null);
            _deviceClaimsChanged = false;
        }
        else
        {
            return;
        }

        _sentClaimsToken = claimsToken.Token;
        _sentEntitlementToken = entitlementToken.Raw;
    }

    /// <summary>
    /// What the gateway's refusal asks for: new tokens from the controller, a new sign-in to the
    /// gateway, or only a later retry.
    /// </summary>
    private void HandleFailure(Exception error, ITokenProvider tokenProvider)
    {
        Log.Warn($"Control channel of site '{SiteId}' failed: {error?.Message}");
        switch (error)
        {
            case NewClaimsTokenRequiredException:
                tokenProvider.ClaimsTokenValidity = TokenValidity.Expiring;
                break;
            case ClaimsTokenInvalidException:
                tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                break;
            case NewEntitlementTokenRequiredException:
            case InvalidDeviceClaimsException:
                tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
                break;
        }

        // Whatever failed, the gateway is asked again from a fresh sign-in.
        LoggedIn = false;
    }

    public void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay)
    {
        Log.Debug($"Site '{SiteId}' relays {gatewayConfigRelay.Gateways.Count} gateway config(s).");
    }

    public Task HandleDisplayMessageAsync(RemedyDisplayMessage remedy) => _owner.QueueConsumable(remedy);

    public Task HandleOtpAsync(RemedyOtp remedy) => _owner.QueueConsumable(remedy);

    public Task HandleEnterPasswordAsync(RemedyEnterPassword remedy) => _owner.QueueConsumable(remedy);

    public Task HandleReasonAsync(RemedyReason remedy) => _owner.QueueConsumable(remedy);

    public void HandleTokenRenewal(TokenRenewal tokenRenewal)
    {
        _owner.Queue(tokens => _owner.SetValidity(tokens, tokenRenewal.Id, TokenValidity.Expiring));
    }

    public void HandleTokenRevocation(TokenRevocation tokenRevocation)
    {
        Log.Info($"Site '{SiteId}' revoked token '{tokenRevocation.Id}': {tokenRevocation.Reason}");
        _owner.Queue(tokens => _owner.SetValidity(tokens, tokenRevocation.Id, TokenValidity.Expired));
    }

    /// <summary>
    /// The gateway dropped the session: the driver rebuilds the tunnel to the gateway, and the
    /// channel signs in again.
    /// </summary>
    public void HandleSessionRemoved(SessionRemoved sessionRemoved)
    {
        Log.Info($"Site '{SiteId}' removed the session: {sessionRemoved.Reason}");
        _owner.Queue(_ =>
        {
            LoggedIn = false;
            _owner.DisconnectGateway(this);
        });
    }

    public void HandleAppUpdate(AppsContract apps)
    {
        _owner.Queue(_ => _owner.RaiseAppsUpdated(SiteId, apps));
    }

    public void HandleSendLogs(string id, string hostname)
    {
        _owner.SendLogsAsync(id, hostname).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _handler.Complete();
        _client.Dispose();
    }
}
