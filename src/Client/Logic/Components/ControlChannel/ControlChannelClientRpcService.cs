/*
 * Receives JSON-RPC calls started by the gateway and turns them into calls on an
 * IControlChannelRemedyEvents receiver. StreamJsonRpc binds each incoming method name to the
 * method marked with that JsonRpcMethod name. Most methods take the raw parameter object as a
 * JsonNode, which ConvertToContract deserializes into a typed contract before a domain object is
 * built and passed on. Remedy requests arrive either one at a time or grouped in a one-of message,
 * whose GroupId and DisplayName are attached to each of its actions. Failures go back to the
 * gateway as RemoteInvocationException carrying a JSON-RPC error code.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;
using Shared.Utility.Json;
using StreamJsonRpc;
namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClientRpcService
    {
        /// <summary>
        /// Every incoming call is forwarded to this one receiver; the service keeps no other state.
        /// </summary>
        private readonly IControlChannelRemedyEvents _receiver;
        public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
        {
            _receiver = receiver;
        }
        /// <summary>
        /// UseSingleObjectParameterDeserialization hands the whole params object to the single
        /// parameter instead of matching its properties to arguments.
        /// </summary>
        [JsonRpcMethod("gateway-config-relay", UseSingleObjectParameterDeserialization = true)]
        public void GatewayConfigRelay(JsonNode node)
        {
            var contract = ConvertToContract<GatewayConfigRelayContract>(node);
            Log.Debug($"Received gateway config relay with '{contract.Gateways.Count}' gateways");
            _receiver.HandleGatewayConfigRelay(new GatewayConfigRelay(contract.Gateways));
        }

        [JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
        public async Task RemedyActionsOneOfAsync(JsonNode node)
        {
            var contract = ConvertToContract<OneOfContract>(node);

            Log.Debug($"Received one-of with groupId: '{contract.GroupId}', actionCount: {contract.Actions.Count}");

            // Actions are forwarded in order, each awaited before the next; an action whose Type
            // matches no case is skipped with no log or error.
            foreach (var remedyContract in contract.Actions)
                switch (remedyContract.Type)
                {
                    case "display-message":
                        await _receiver.HandleDisplayMessageAsync(
                            new RemedyDisplayMessage(remedyContract.Message, remedyContract.ActionIdentifier, contract.GroupId));
                        break;
                    // Unlike the standalone otp-authentication call, grouped actions use the
                    // group's DisplayName as the remedy name instead of ParseRemedyName.
                    case "otp-authentication":
                        await _receiver.HandleOtpAsync(
                            new RemedyOtp(remedyContract.Message,
                                new UserAction.Types.RemedyProperties(remedyContract.ClaimSuffix,
                                    new Guid(remedyContract.ProviderId), contract.DisplayName), remedyContract.ActionIdentifier, contract.GroupId));
                        break;
                    case "password-authentication":
                        await _receiver.HandleEnterPasswordAsync(
                            new RemedyEnterPassword(remedyContract.Message,
                                new UserAction.Types.RemedyProperties(remedyContract.ClaimSuffix,
                                    remedyContract.ProviderId, contract.DisplayName), remedyContract.ActionIdentifier, contract.GroupId));
                        break;
                    case "reason":
                        // Reason remedies have no provider, so Guid.Empty is passed as the
                        // provider id.
                        await _receiver.HandleReasonAsync(
                            new RemedyReason(remedyContract.Message,
                                new UserAction.Types.RemedyProperties(remedyContract.ClaimSuffix,
                                    Guid.Empty, contract.DisplayName), remedyContract.ActionIdentifier, contract.GroupId));
                        break;
                }
        }

        [JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
        public async Task DisplayMessageAsync(JsonNode node)
        {
            var contract = ConvertToContract<DisplayMessageContract>(node);
            Log.Debug("Display Message '" + contract.Message + "'");
            // The null group id marks a message sent on its own rather than as part of a one-of
            // group.
            await _receiver.HandleDisplayMessageAsync(
                new RemedyDisplayMessage(contract.Message, contract.ActionIdentifier, null));
        }

        [JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
        public async Task OtpAuthenticationAsync(JsonNode node)
        {
            var contract = ConvertToContract<RemedyContract>(node);
            Log.Debug("On Otp '" + contract.ProviderId + "'");
            await _receiver.HandleOtpAsync(
                new RemedyOtp(contract.Message,
                    new UserAction.Types.RemedyProperties(contract.ClaimSuffix, new Guid(contract.ProviderId),
                        ParseRemedyName(contract)), contract.ActionIdentifier, null));
        }

        [JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
        public async Task PasswordAuthenticationAsync(JsonNode node)
        {
            var contract = ConvertToContract<RemedyContract>(node);
            Log.Debug("On EnterPassword '" + contract.Message + "'");
            await _receiver.HandleEnterPasswordAsync(
                new RemedyEnterPassword(contract.Message,
                    new UserAction.Types.RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)), contract.ActionIdentifier, null));
        }

        [JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
        public async Task ReasonAsync(JsonNode node)
        {
            var contract = ConvertToContract<RemedyContract>(node);
            Log.Debug("On Reason '" + contract.Message + "'");
            await _receiver.HandleReasonAsync(
                new RemedyReason(contract.Message,
                    new UserAction.Types.RemedyProperties(contract.ClaimSuffix, Guid.Empty, ParseRemedyName(contract)), contract.ActionIdentifier, null));
        }

        [JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
        public void TokenRenewalNotification(JsonNode node)
        {
            var contract = ConvertToContract<TokenRenewalNotificationContract>(node);
            Log.Debug("On Token renewal notification '" + contract.Id + "'");
            _receiver.HandleTokenRenewal(new TokenRenewal(contract.Id, contract.TimeLeft));
        }

        [JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
        public void TokenRevocation(JsonNode node)
        {
            var contract = ConvertToContract<TokenRevocationContract>(node);
            Log.Debug("On Token revocation notification '" + contract.Id + "'");
            _receiver.HandleTokenRevocation(new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
        }

        [JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
        public void SessionRemoved(JsonNode node)
        {
            var contract = ConvertToContract<SessionRemovedContract>(node);
            Log.Debug("On Session removed notification '" + contract.Reason + "'");
            _receiver.HandleSessionRemoved(new SessionRemoved(contract.Reason));
        }

        /// <summary>
        /// Without single-object deserialization, StreamJsonRpc binds the params directly to this
        /// string-keyed dictionary of apps.
        /// </summary>
        [JsonRpcMethod("app-update")]
        public void AppUpdate(Dictionary<string, AppContract> apps)
        {
            // The guard avoids serializing the whole app list when debug logging is off.
            if (Log.IsDebugEnabled)
            {
                Log.Debug("On Apps Update notification '" + Serializer.ToJson(apps) + "'");
            }

            _receiver.HandleAppUpdate(new AppsContract
            {
                Apps = apps
            });
        }

        [JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
        public void SendLogs(JsonNode node)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("On Send Logs notification '" + Serializer.ToJson(node) + "'");
            }

            var contract = ConvertToContract<SendLogsContract>(node);

            // NotImplementedException is caught before the general case, so an unsupported client
            // answers with -33000 instead of -32000 and the gateway can tell the two apart.
            try
            {
                _receiver.HandleSendLogs(contract.Id, contract.Hostname);
            }
            catch (NotImplementedException)
            {
                const int Code = -33000;
                throw new RemoteInvocationException("Log collection is not supported on this Client.", Code, null);
            }
            catch(Exception e)
            {
                // The full exception goes to the local log, while the gateway receives only its
                // message.
                Log.Error("Failed to collect logs. " + e);
                const int Code = -32000;
                throw new RemoteInvocationException("Failed to collect logs. " + e.Message, Code, null);
            }

        }

        /// <summary>
        /// Example: Name "" with DisplayName "A" gives "A"; a non-empty Name is used even when
        /// DisplayName is set.
        /// </summary>
        private static string ParseRemedyName(RemedyContract contract)
        {
            if (string.IsNullOrEmpty(contract.Name))
                return contract.DisplayName;

            return contract.Name;
        }

        private static T ConvertToContract<T>(JsonNode node)
        {
            // Deserialize returns null when the params are JSON null. Malformed data makes it
            // throw a JsonException instead, which bypasses the warning below.
            var contract = JsonSerializer.Deserialize<T>(node);
            if (contract != null)
                return contract;

            Log.Warn("Failed to convert control channel contract.");

            // -32600 is the JSON-RPC code for an invalid request, so the gateway sees a standard
            // protocol error.
            const int Code = -32600;
            throw new RemoteInvocationException("Invalid request", Code, null);
        }
    }
}
