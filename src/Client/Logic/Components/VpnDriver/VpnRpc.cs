/*
 * Holds one StreamJsonRpc connection to the VPN driver. Connect builds it from a fresh text
 * communication, and Close tears it down. Every operation takes the same lock, so connecting,
 * closing, notifying and requesting are serialized against each other. Incoming calls are served
 * by the given VpnDriverRpcService, and the library's Disconnected event is passed on as
 * OnDisconnected. Notifications are fire-and-forget, while requests block the caller until the
 * reply arrives or the token cancels.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Microsoft.VisualStudio.Threading;
using Shared.Base.Stream.Interfaces;
using Shared.Communication;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnRpc
    {
        public delegate void DisconnectedDelegate();

        private readonly ITextCommunicationFactory _vpnDriverCommunicationFactory;
        private readonly VpnDriverRpcService _service;
        private JsonRpc _rpc;
        /// <summary>
        /// Guards _rpc. Connect calls Close while holding this lock, which works because Monitor
        /// locks are reentrant.
        /// </summary>
        private readonly object _threadLock;

        public event DisconnectedDelegate OnDisconnected;

        public VpnRpc(VpnDriverRpcService service, ITextCommunicationFactory vpnDriverCommunicationFactory)
        {
            _service = service;
            _vpnDriverCommunicationFactory = vpnDriverCommunicationFactory;
            _threadLock = new object();
        }

        public void Close()
        {
            lock (_threadLock)
            {
                if (_rpc is null)
                {
                    Log.Warn("RPC not started");
                    return;
                }

                // The handler is detached before Dispose, so a deliberate close is not passed on
                // to OnDisconnected subscribers.
                _rpc.Disconnected -= RpcOnDisconnected;
                _rpc.Dispose();
                _rpc = null;
            }
        }

        public void Connect()
        {
            lock (_threadLock)
            {
                // A live connection is closed and replaced rather than reused, so a second Connect
                // reconnects.
                if (_rpc is not null)
                {
                    Log.Debug("RPC already started");
                    Close();
                    _rpc = null;
                }

                try
                {
                    var communication = _vpnDriverCommunicationFactory.Create();
                    _rpc = JsonRpcFactory.CreateJsonRpc(communication, "VpnRpc", _service);
                    _rpc.Disconnected += RpcOnDisconnected;
                    _rpc.StartListening();
                }
                catch (InvalidOperationException ex)
                {
                    throw new IOException(ex.Message, ex);
                }
                catch (Exception ex)
                {
                    throw new IOException(ex.Message, ex);
                }
            }
        }

        private void RpcOnDisconnected(object sender, JsonRpcDisconnectedEventArgs e)
        {
            OnDisconnected?.Invoke();
        }

        [UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming",
            Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
        public void Notification(string method, object parameter)
        {
            lock (_threadLock)
            {
                if (parameter is null)
                {
                    // With no connection the notification is silently dropped. Forget discards the
                    // task, so send failures are not observed here.
                    _rpc?.NotifyAsync(method).Forget();
                }
                else
                {
                    _rpc?.NotifyWithParameterObjectAsync(method, parameter).Forget();
                }
            }
        }

        [UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming",
            Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
        public void Request(string method, object parameters, int? timeoutMilliseconds)
        {
            lock (_threadLock)
            {
                // The same token cancels both the call and the wait; a null timeout is handed to
                // the helper as is.
                using var cts = CommunicationHelper.GetTimeoutTokenSource(timeoutMilliseconds);
                // With no connection the call is skipped and the method returns normally. A
                // timeout surfaces as an exception from Wait.
                _rpc?.InvokeWithParameterObjectAsync(method, parameters, cts.Token).Wait(cts.Token);
            }
        }

        [UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming",
            Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
        public T Request<T>(string method, object parameters)
        {
            lock (_threadLock)
            {
                using var cts = CommunicationHelper.GetTimeoutTokenSource(null);
                // This overload uses _rpc directly, so Connect must have run first. It takes the
                // helper's default timeout, and .Result blocks the caller, wrapping failures in
                // AggregateException.
                return _rpc.InvokeWithParameterObjectAsync<T>(method, parameters, cts.Token).Result;
            }
        }
    }
}
