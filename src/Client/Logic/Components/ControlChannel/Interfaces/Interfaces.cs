using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// The client end of one site's control channel.
    /// </summary>
    public interface IControlChannelClient : IDisposable
    {
        Connection Connection { get; }

        IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken,
            EntitlementToken entitlementToken);

        IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken? claimsToken, DeviceClaimsToken? deviceClaimsToken,
            EntitlementToken? entitlementToken);

        void BeginSendUnreachableSites(IEnumerable<string> siteNames);
    }

    /// <summary>
    /// Outcome of a control channel request, read on a later tick.
    /// </summary>
    public interface IControlChannelRequestHandler
    {
        bool IsCompleted { get; }
        bool Succeeded { get; }
        Exception? Error { get; }
    }

    /// <summary>
    /// Receives what a gateway sends over the control channel.
    /// </summary>
    public interface IControlChannelRemedyEvents
    {
        void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay);
        Task HandleDisplayMessageAsync(RemedyDisplayMessage remedy);
        Task HandleOtpAsync(RemedyOtp remedy);
        Task HandleEnterPasswordAsync(RemedyEnterPassword remedy);
        Task HandleReasonAsync(RemedyReason remedy);
        void HandleTokenRenewal(TokenRenewal tokenRenewal);
        void HandleTokenRevocation(TokenRevocation tokenRevocation);
        void HandleSessionRemoved(SessionRemoved sessionRemoved);
        void HandleAppUpdate(AppsContract apps);

        /// <summary>
        /// Throws NotImplementedException where the client cannot collect logs.
        /// </summary>
        void HandleSendLogs(string id, string hostname);
    }
}
