/*
 * Data the control channel hands to its event receivers after the gateway's JSON contracts are
 * read, plus the link state and the outcome type of requests. Every property is get-only and set
 * in its constructor. The three Remedy subclasses carry the same fields, so their class alone
 * decides whether the OTP, password or reason handler of IControlChannelRemedyEvents receives
 * them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Whether a control channel's JSON-RPC link is still up.
    /// </summary>
    public enum Connection
    {
        Connected,
        Disconnected
    }

    /// <summary>
    /// Outcome of one control channel request: its result, or the error it failed with.
    /// </summary>
    public class AsyncRequestResult<T>
    {
        /// <summary>
        /// Result and Error are independent. ControlChannelRequestHandler copies both, so a failed
        /// request can carry Result false alongside its exception.
        /// </summary>
        public AsyncRequestResult(T result, Exception? error)
        {
            Result = result;
            Error = error;
        }

        public T Result { get; }
        public Exception? Error { get; }
    }

    public class GatewayConfigRelay
    {
        public GatewayConfigRelay(List<JsonNode> gateways)
        {
            // The list is stored by reference, not copied; each entry is one gateway's
            // configuration as raw JSON.
            Gateways = gateways;
        }

        public List<JsonNode> Gateways { get; }
    }

    public class TokenRenewal
    {
        public TokenRenewal(string id, int timeLeft)
        {
            Id = id;
            TimeLeft = timeLeft;
        }

        public string Id { get; }
        public int TimeLeft { get; }
    }

    public class TokenRevocation
    {
        public TokenRevocation(string id, string reason, int timeLeft)
        {
            Id = id;
            Reason = reason;
            TimeLeft = timeLeft;
        }

        public string Id { get; }
        public string Reason { get; }
        public int TimeLeft { get; }
    }

    public class SessionRemoved
    {
        public SessionRemoved(string reason)
        {
            Reason = reason;
        }

        public string Reason { get; }
    }

    /// <summary>
    /// A message from a gateway to show to the user.
    /// </summary>
    public class RemedyDisplayMessage : IConsumable
    {
        /// <summary>
        /// Unlike Remedy it carries no RemedyProperties. GroupId is nullable, so a message may
        /// stand outside any one-of group.
        /// </summary>
        public RemedyDisplayMessage(string message, string actionIdentifier, string? groupId)
        {
            Message = message;
            ActionIdentifier = actionIdentifier;
            GroupId = groupId;
        }

        public string Message { get; }
        public string ActionIdentifier { get; }
        public string? GroupId { get; }
    }

    /// <summary>
    /// A gateway's request that the user does something for an identity provider.
    /// </summary>
    public abstract class Remedy : IConsumable
    {
        /// <summary>
        /// Only subclasses build it; RemedyOtp, RemedyEnterPassword and RemedyReason differ only by
        /// type.
        /// </summary>
        protected Remedy(string message, RemedyProperties remedyProperties, string actionIdentifier, string? groupId)
        {
            Message = message;
            RemedyProperties = remedyProperties;
            ActionIdentifier = actionIdentifier;
            GroupId = groupId;
        }

        public string Message { get; }
        /// <summary>
        /// RemedyProperties is the same type whose ClaimSuffix and ProviderId ControllerCoreApi
        /// sends in its OTP and password claims token requests.
        /// </summary>
        public RemedyProperties RemedyProperties { get; }
        public string ActionIdentifier { get; }
        public string? GroupId { get; }
    }

    public class RemedyOtp : Remedy
    {
        public RemedyOtp(string message, RemedyProperties remedyProperties, string actionIdentifier, string? groupId)
            : base(message, remedyProperties, actionIdentifier, groupId)
        {
        }
    }

    public class RemedyEnterPassword : Remedy
    {
        public RemedyEnterPassword(string message, RemedyProperties remedyProperties, string actionIdentifier, string? groupId)
            : base(message, remedyProperties, actionIdentifier, groupId)
        {
        }
    }

    public class RemedyReason : Remedy
    {
        public RemedyReason(string message, RemedyProperties remedyProperties, string actionIdentifier, string? groupId)
            : base(message, remedyProperties, actionIdentifier, groupId)
        {
        }
    }
}
