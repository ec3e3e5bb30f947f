/*
 * Wraps a StreamJsonRpc connection to a gateway and sends login, token-update and unreachable-site
 * requests over it. Each request goes through BeginRequest, which stamps the API version on the
 * contract, starts the call with a timeout and returns a ControlChannelRequestHandler. That
 * handler later receives a success flag or a translated exception. The token ids stored at login
 * or update are read back when a gateway error code becomes an exception, so the exception names
 * the token that was sent. Connection starts as Connected and turns Disconnected when the JsonRpc
 * reports a disconnect or the client is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;
using static Shared.Communication.CommunicationHelper;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClient : IControlChannelClient, IDisposable
    {
        private readonly JsonRpc _rpc;
        private readonly int _apiVersion;

        private readonly string _debugName;

        /// <summary>
        /// Last token ids sent to the gateway; ConvertFromErrorCode puts them into token exceptions
        /// so handlers know which token was rejected.
        /// </summary>
        private string? _claimsTokenId;
        private string? _entitlementTokenId;
        public Connection Connection { get; private set; }

        public ControlChannelClient(JsonRpc rpc, int apiVersion, string debugName)
        {
            Connection = Connection.Connected;
            _apiVersion = apiVersion;
            _debugName = debugName;
            _rpc = rpc;
            // Removed again in Dispose, which then calls HandleDisconnect itself with null
            // arguments.
            _rpc.Disconnected += HandleDisconnect;
        }

        public void Dispose()
        {
            _rpc.Disconnected -= HandleDisconnect;
            _rpc.Dispose();
            // Called directly because the handler was detached above, so Connection still ends
            // Disconnected; the null args skip the disconnect log lines.
            HandleDisconnect(null, null);
        }

        public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken,
            EntitlementToken entitlementToken)
        {
            Log.Debug(_debugName.CreateCallerLog($"Begin login request with '{claimsToken.Info.TokenId}'."));
            // Ids are stored before the call starts so that an error on this very request can
            // already name them.
            _claimsTokenId = claimsToken.Info.TokenId;
            _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
            var data = new AuthTokenContract
            {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken.Raw
            };
            return BeginRequest<bool>("login", data);
        }

        public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken? claimsToken,
            DeviceClaimsToken? deviceClaimsToken, EntitlementToken? entitlementToken)
        {
            Log.Debug(_debugName.CreateCallerLog("Begin update-tokens request."));
            // A null token is left out of the contract and keeps the previously stored id, so a
            // later error still names the token last sent.
            if (claimsToken != null)
                _claimsTokenId = claimsToken.Info.TokenId;
            if (entitlementToken != null)
                _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
            var data = new AuthTokenContract
            {
                ClaimsToken = claimsToken?.Token,
                UntrustedClaimsToken = deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken?.Raw
            };
            return BeginRequest<bool>("update-tokens", data);
        }

        public void BeginSendUnreachableSites(IEnumerable<string> siteNames)
        {
            Log.Debug(_debugName.CreateCallerLog("Begin send unreachable sites request."));
          
            var data =
                new UnreachableSitesContract
                {
                    Sites = siteNames
                };
            // The handler is discarded here, so the caller does not see the outcome of this
            // request.
            BeginRequest<bool>("unreachable-sites", data);
        }

        [UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming",
            Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
        private ControlChannelRequestHandler BeginRequest<T>(string method, IGatewayContract data)
        {
            // Every request carries the client's API version, written onto the caller's contract
            // object before sending.
            data.Version = _apiVersion;
            var request = new ControlChannelRequestHandler(_debugName);
            // The source is disposed when the call has finished, so its timer runs until then.
            var cts = GetTimeoutTokenSource();
            
            // The call is not awaited: the handler is returned at once and the continuation fills
            // it in later. T only types the remote reply, whose value is never read; a completed
            // call is reported as true.
            _rpc.InvokeWithParameterObjectAsync<T>(method, data, cts.Token)
                .ContinueWith(task =>
                {
                    cts.Dispose();
                    Log.Debug(_debugName.CreateCallerLog($"Request '{method}' completed."));
                    if (task.IsFaulted)
                    {
                        // Faults arrive wrapped in an AggregateException, so the inner exception
                        // is unwrapped when there is one.
                        var e = task.Exception.InnerException ?? task.Exception;
                        // Yields null for exception types it does not recognize, which gives a
                        // failed result that carries no error.
                        var error = ConvertFromErrorCode(e);
                        request.CreateRequest().Invoke(new AsyncRequestResult<bool>(false, error), method);
                        return;
                    }

                    // Checked after IsFaulted; a cancellation, such as the timeout firing, is
                    // reported as a plain IOException, the same as a lost connection.
                    if (task.IsCanceled)
                    {
                        request.CreateRequest().Invoke(new AsyncRequestResult<bool>(false, new IOException()), method);
                        return;
                    }

                    request.CreateRequest().Invoke(new AsyncRequestResult<bool>(true, null), method);
              
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            return request;
        }

        private Exception? ConvertFromErrorCode(Exception e)
        {
            Exception? ex = null;
            if (e is RpcException re)
            {
                // The numeric JSON-RPC error code is cast straight to the enum, so the enum's
                // member order defines how gateway codes are read.
                ex = ConvertFromErrorCode((ControlChannelErrorCodes)re.RpcError.Code, re);
            }
            else if (e is RemoteInvocationException rie)
            {
                ex = ConvertFromErrorCode((ControlChannelErrorCodes)rie.ErrorCode, rie);
            }
            else if (e is ConnectionLostException)
            {
                ex = new IOException();
            }

            return ex;
        }

        private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e)
        {
            // Example: code 5 casts to ClaimsTokenExpired and yields
            // NewClaimsTokenRequiredException with the stored claims token id. Codes with no case,
            // such as InvalidMessage or values past the last member, fall to default.
            switch (code)
            {
                case ControlChannelErrorCodes.NoSession:
                    return new SessionNotFoundException();
                case ControlChannelErrorCodes.ClaimsTokenInvalid:
                    return new ClaimsTokenInvalidException(code.ToString(), e, _claimsTokenId);
                case ControlChannelErrorCodes.ClaimsTokenExpired:
                case ControlChannelErrorCodes.ClaimsTokenRevoked:
                    return new NewClaimsTokenRequiredException(code.ToString(), e, _claimsTokenId);
                case ControlChannelErrorCodes.EntitlementTokenInvalid:
                case ControlChannelErrorCodes.EntitlementTokenExpired:
                case ControlChannelErrorCodes.EntitlementTokenRevoked:
                    return new NewEntitlementTokenRequiredException(code.ToString(), e, _entitlementTokenId);
                case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                    // This is the only case that also logs a warning.
                    Log.Warn(_debugName.CreateCallerLog("Gateway did not accept the device claims."));
                    return new InvalidDeviceClaimsException(code.ToString(), e);
                case ControlChannelErrorCodes.ServerError:
                    return new Base.Exceptions.OperationFailedException(
                        _debugName.CreateCallerLog($"Internal Server Error on gateway. {e.Message}."), e);
                default:
                    return new Base.Exceptions.OperationFailedException(
                        _debugName.CreateCallerLog($"Something is not right. {e.Message}."), e);
                
            }
        }

        // ReSharper disable InconsistentNaming
        // ReSharper disable UnusedMember.Local
        private enum ControlChannelErrorCodes
        {
            /// <summary>
            /// Values are implicit, from 0 for NoSession up to 9 for UntrustedClaimsTokenInvalid;
            /// inserting or reordering members changes which gateway code maps to which exception.
            /// </summary>
            NoSession,
            ServerError,
            InvalidMessage,
            ClaimsTokenInvalid,
            EntitlementTokenInvalid,
            ClaimsTokenExpired,
            EntitlementTokenExpired,
            EntitlementTokenRevoked,
            ClaimsTokenRevoked,
            UntrustedClaimsTokenInvalid,
        }
        // ReSharper restore UnusedMember.Local
        // ReSharper restore InconsistentNaming

        private void HandleDisconnect(object? sender, JsonRpcDisconnectedEventArgs? args)
        {
            Log.Debug(_debugName.CreateCallerLog("Control channel is disconnected."));
            // Dispose passes null args, which skips the logging below.
            if (args != null)
            {
                var message =
                    $"Lost JSON-RPC connection: '{args.Description}' ('{args.Reason}')";

                // A local dispose is logged at debug level. Any other reason is logged as
                // a warning.
                if (args.Reason == DisconnectedReason.LocallyDisposed)
                    Log.Debug(message);
                else
                    Log.Warn(message);
            }

            // Both the event and Dispose can reach this line; a second call simply sets the same
            // value again.
            Connection = Connection.Disconnected;   
        }
    }
}
